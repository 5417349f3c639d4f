/*
 * Builds a SyncPlan for one of three modes: copying a database into another, restoring a dump file
 * onto a target, or dumping a source into a file. Plan picks the mode. The copy path runs
 * PlanPostgreSQL or PlanMySQL for engine checks and steps, then shared checks, then sorts scope
 * objects into replaced and created. Host helpers (PostgreSQLTools, MySQLHostTool,
 * PostgreSQLFileRestoreTool) decide whether a tool probed on the source or target host runs
 * instead of a bundled one, and return a reason when it doesn't. AddHostNote turns that reason
 * into a note that appears only once. The summary is built last from Sides, HostNotes and step
 * titles, so every step must be added before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelsaVel.Source.Service.Sync;

/// <summary>Turns what the operator picked - the scope, the dump options, the folder - into the exact commands and assigns them to the two servers.</summary>
internal static class SyncPlanner
{
    /// <summary>The newest PostgreSQL the client tools can dump (pg_dump 18.1). A newer source would need a pg_dump we do not have.</summary>
    private const int NewestPostgreSQLTools = 18;

    /// <summary>
    /// Bundled tag for the mysql client and for dumping every MySQL or MariaDB server except MySQL
    /// 5. ToolVersion keeps the text after the underscore, so labels show 8.0.
    /// </summary>
    private const string MySQLTool = "ms_8.0";

    /// <summary>
    /// Tag that MySQLDumpTool returns for a MySQL server whose major version is 5. Labels built by
    /// ToolLabel show it as 5.7.
    /// </summary>
    public const string MySQL57Tool = "ms_5.7";

    /// <summary>
    /// Entry point. RestoreFile and DumpToFile modes go to their own planners, and every other mode
    /// is planned as a database-to-database copy. Problems are collected as blockers rather than
    /// thrown, so even a blocked plan returns with side lines and a summary to display.
    /// </summary>
    public static SyncPlan Plan(SyncPlanInput input)
    {
        if (input.Mode is SyncPlanMode.RestoreFile restore)
            return PlanRestoreFile(input, restore.File);

        if (input.Mode is SyncPlanMode.DumpToFile dumpToFile)
            return PlanDumpToFile(input, dumpToFile.Target);

        var facts = input.Facts;
        // Losses and TargetOnly are copied into new lists with ToList, so later edits to the
        // plan's lists leave the facts untouched.
        var plan = new SyncPlan
        {
            Losses = facts.Losses.ToList(),
            TargetOnly = facts.TargetOnly.ToList(),
        };

        // An empty or null identity never matches. Two servers that both report no identity are
        // therefore not flagged as the same database.
        if (!string.IsNullOrEmpty(facts.Source.Identity) && facts.Source.Identity == facts.Target.Identity)
            plan.Blockers.Add(new SyncIssue(Localizer.Localized("Sync_same_database")));

        // Different engines end planning at once. The plan then holds the engine blocker and the
        // two side lines, has no steps, and its summary is just the sides.
        if (facts.Source.Engine != facts.Target.Engine)
        {
            var message = string.Format(Localizer.Localized("Sync_engines_differ"), facts.Source.Engine.RawValue(), facts.Target.Engine.RawValue());
            plan.Blockers.Add(new SyncIssue(message));
            plan.Sides = SideLines(input);
            plan.Summary = plan.Sides.ToList();
            return plan;
        }

        // An engine matched by neither case adds no engine checks and no steps here, but it still
        // gets the shared checks below.
        switch (facts.Source.Engine)
        {
            case SyncEngine.PostgreSQL:
                PlanPostgreSQL(input, plan);
                break;
            case SyncEngine.MySQL or SyncEngine.MariaDB:
                PlanMySQL(input, plan);
                break;
        }

        // The shared checks run after the engine planner, so their blockers and warnings come
        // after the engine's own. PlanRestoreFile repeats this same sequence for files.
        AddDependents(input, plan);
        foreach (var mismatch in facts.ColumnTypeMismatches)
            plan.Blockers.Add(new SyncIssue(mismatch));
        foreach (var warning in facts.Warnings)
            plan.Warnings.Add(new SyncIssue(warning));
        foreach (var caution in facts.Cautions)
            plan.Warnings.Add(new SyncIssue(caution, SyncIssue.IssueWeight.Caution));
        // Encoding notes come after the facts' warnings and cautions and before the owner-change
        // cautions, which fixes their order on the plan.
        plan.Warnings.AddRange(EncodingIssues(facts, input.TargetDatabase));
        foreach (var owner in facts.OwnerChanges)
            plan.Warnings.Add(new SyncIssue(owner, SyncIssue.IssueWeight.Caution));
        // Compares the whole source size with input.FreeBytes. Math.Max keeps a negative free
        // count from being printed: with FreeBytes -1 and a 2 GB source, the message shows 0 bytes
        // free.
        if (facts.SourceSizeBytes > input.FreeBytes)
        {
            var message = string.Format(Localizer.Localized("Sync_dump_space_local"), SyncFormat.Bytes(facts.SourceSizeBytes), SyncFormat.Bytes(Math.Max(input.FreeBytes, 0)));
            plan.Blockers.Add(new SyncIssue(message));
        }

        // The tables and views the scope replaces or creates on the target; a whole-database scope lists none.
        if (!input.Scope.IsWholeDatabase)
        {
            // Unique keeps first occurrences, so a name given as both table and view counts once.
            // For example, tables [a, b] and views [b, c] give a, b, c; each is then placed in
            // Replaced if the target already has it, otherwise in Created.
            foreach (var name in Unique(input.Scope.Tables.Concat(input.Scope.Views)))
            {
                if (facts.TargetTables.Contains(name))
                    plan.Replaced.Add(name);
                else
                    plan.Created.Add(name);
            }
            // Both lists are sorted after the loop, so the displayed chips follow name order
            // rather than scope order.
            plan.Replaced.Sort();
            plan.Created.Sort();
        }

        // Summary order: the two side lines, host fallback notes, each step title in step order,
        // then the dump option lines.
        plan.Sides = SideLines(input);
        plan.Summary = plan.Sides.Concat(plan.HostNotes).Concat(plan.Steps.Select(step => step.Title)).Concat(DumpOptionLines(plan)).ToList();
        return plan;
    }

    /// <summary>The bundled PostgreSQL tool that takes the source dump and restores onto the target, or null when none fits or it is not bundled.</summary>
    public static string PostgreSQLTool(SyncVersion source, SyncVersion target, HashSet<string> bundled) =>
        PostgreSQLToolName(source, target) is { } tool && bundled.Contains(tool) ? tool : null;

    /// <summary>The objects a PostgreSQL dump of the scope names: each table (with its children), the standalone sequences and the views; none for a whole database.</summary>
    public static List<SyncToolObject> PostgreSQLObjects(SyncScope scope, SyncFacts facts, int toolMajor)
    {
        // A whole-database dump names no objects, so no --table flags are emitted.
        if (scope.IsWholeDatabase)
            return [];

        var objects = new List<SyncToolObject>();
        var seen = new HashSet<SyncObjectName>();
        // The local add drops repeated names. A child already named as a table, or a view also
        // listed in Tables, is emitted once with the first flag it got.
        void add(string flag, SyncObjectName name)
        {
            if (seen.Add(name))
                objects.Add(new SyncToolObject(flag, name));
        }

        foreach (var name in scope.Tables)
        {
            // From tool major 16, one --table-and-children flag covers a table's children. Older
            // tools get --table for the parent and one for each child in facts.Children: with
            // major 15, parent p and children p1 and p2 give three --table entries.
            if (toolMajor >= 16)
                add("--table-and-children", name);
            else
            {
                add("--table", name);
                if (facts.Children.TryGetValue(name, out var children))
                {
                    foreach (var child in children)
                        add("--table", child);
                }
            }
        }

        // A sequence no dumped table owns is named on its own.
        foreach (var name in facts.StandaloneSequences)
            add("--table", name);

        // Views are named with --table too. They come after tables and standalone sequences, so a
        // name already added keeps its earlier place.
        foreach (var name in scope.Views)
            add("--table", name);

        return objects;
    }

    /// <summary>
    /// Oldest source version accepted. PlanPostgreSQL and PlanDumpToFile block below it, and
    /// PostgreSQLToolName returns null for it.
    /// </summary>
    private static readonly SyncVersion OldestPostgreSQLSource = new(9, 2);

    /// <summary>
    /// Oldest target version accepted by PlanPostgreSQL, PlanPostgreSQLFile and PostgreSQLToolName.
    /// </summary>
    private static readonly SyncVersion OldestPostgreSQLTarget = new(9, 6);

    /// <summary>
    /// Returns a bundled tag only when every version check that PlanPostgreSQL blocks on passes.
    /// The tag follows the target: above 16 it is pg_18.1, otherwise pg_16.1. Source 12 to target
    /// 17 gives pg_18.1. Source 15 to target 14 gives null, because the target release is older.
    /// </summary>
    private static string PostgreSQLToolName(SyncVersion source, SyncVersion target)
    {
        if (source < OldestPostgreSQLSource || target < OldestPostgreSQLTarget || PostgreSQLRelease(target) < PostgreSQLRelease(source) || source.Major > NewestPostgreSQLTools)
            return null;

        return target.Major > 16 ? "pg_18.1" : "pg_16.1";
    }

    /// <summary>The release line of a version: the major alone from 10 on, major and minor before.</summary>
    private static SyncVersion PostgreSQLRelease(SyncVersion version) =>
        version.Major >= 10 ? new SyncVersion(version.Major, 0) : version;

    /// <summary>
    /// Adds PostgreSQL version blockers, warnings, extension, role and lock checks, then the steps
    /// in order: dump, an optional download from the source host, the restore list, an optional
    /// upload, the restore, and an optional grant reapply. Each check adds a blocker instead of
    /// returning, so all problems show at once; only a null tool name stops step building.
    /// </summary>
    private static void PlanPostgreSQL(SyncPlanInput input, SyncPlan plan)
    {
        var facts = input.Facts;
        var source = facts.Source.Version;
        var target = facts.Target.Version;

        if (source < OldestPostgreSQLSource)
        {
            var message = string.Format(Localizer.Localized("Sync_pg_source_too_old"), source.ToString());
            plan.Blockers.Add(new SyncIssue(message));
        }

        if (target < OldestPostgreSQLTarget)
        {
            var message = string.Format(Localizer.Localized("Sync_pg_target_too_old"), target.ToString());
            plan.Blockers.Add(new SyncIssue(message));
        }

        // Compares release lines, so from 10 on the minor version is ignored. Source 14.9 to
        // target 14.2 passes because both become 14.0. Before 10 the minor counts, so 9.6 to 9.5
        // blocks.
        if (PostgreSQLRelease(target) < PostgreSQLRelease(source))
        {
            var message = string.Format(Localizer.Localized("Sync_pg_target_older"), target.ToString(), source.ToString());
            plan.Blockers.Add(new SyncIssue(message));
        }

        // The source major is checked against the newest bundled tools: a source of major 19
        // blocks and names 18 in the message.
        if (source.Major > NewestPostgreSQLTools)
        {
            var message = string.Format(Localizer.Localized("Sync_pg_source_too_new"), source.ToString(), NewestPostgreSQLTools);
            plan.Blockers.Add(new SyncIssue(message));
        }

        plan.Warnings.AddRange(PostgreSQLWarnings(facts));

        // A whole-database scope needs each source extension on the target: another version warns, a missing one blocks with the statement that creates it.
        if (input.Scope.IsWholeDatabase)
        {
            // Ordinal ordering of extension names keeps the order of blockers and warnings the
            // same from run to run for the same facts.
            foreach (var extension in facts.SourceExtensions.OrderBy(extension => extension.Key, StringComparer.Ordinal))
            {
                var name = extension.Key;
                var sourceVersion = extension.Value;
                // An extension present on the target with another version only warns. A missing
                // one blocks, and the message includes the name quoted by PostgreSQLIdentifier.
                if (facts.TargetExtensions.TryGetValue(name, out var targetVersion))
                {
                    if (targetVersion != sourceVersion)
                    {
                        var message = string.Format(Localizer.Localized("Sync_extension_version_differs"), name, sourceVersion, targetVersion);
                        plan.Warnings.Add(new SyncIssue(message));
                    }
                }
                else if (facts.TargetIsNew)
                {
                    // A newly created target gets its own message, with the target and source
                    // database names filled in next to the quoted extension name.
                    var message = string.Format(Localizer.Localized("Sync_extension_missing_new_target"), name, input.TargetDatabase, PostgreSQLIdentifier(name), input.SourceDatabase, input.TargetDatabase);
                    plan.Blockers.Add(new SyncIssue(message));
                }
                else
                {
                    var message = string.Format(Localizer.Localized("Sync_extension_missing_target"), name, PostgreSQLIdentifier(name));
                    plan.Blockers.Add(new SyncIssue(message));
                }
            }
        }

        // Names listed in NewTargetMissing are shortened by NameList to five plus a count, so a
        // long list stays one line.
        if (facts.NewTargetMissing.Count > 0)
        {
            var message = string.Format(Localizer.Localized("Sync_new_target_missing"), NameList(facts.NewTargetMissing), input.TargetDatabase, input.SourceDatabase, input.TargetDatabase);
            plan.Blockers.Add(new SyncIssue(message));
        }

        // A target role without CREATEDB blocks the restore.
        if (facts.TargetRoleWithoutCreateDB is { } lacking)
        {
            // The target database name fills three placeholders and the source name one, in the
            // order the localized message expects.
            var message = string.Format(Localizer.Localized("Sync_role_without_createdb"), lacking, input.TargetDatabase, input.TargetDatabase, input.SourceDatabase, input.TargetDatabase);
            plan.Blockers.Add(new SyncIssue(message));
        }

        // More relations than the target's lock slots block the restore before it starts.
        if (facts.Target.LockSlots is { } slots)
        {
            // The two relation counts are summed and compared with the slot count. 3000 + 2500 =
            // 5500 against 4096 slots blocks; a null LockSlots skips the check.
            var relations = facts.SourceRelationCount + facts.TargetRelationCount;
            if (relations > slots)
            {
                var message = string.Format(Localizer.Localized("Sync_restore_lock_slots"), relations, slots);
                plan.Blockers.Add(new SyncIssue(message));
            }
        }

        // Without a bundled tool that fits both versions the blockers above say why.
        var toolName = PostgreSQLToolName(source, target);
        if (toolName is null)
            return;

        // A tag that fits but is not bundled still adds a blocker and goes on to build the steps,
        // so the plan still lists what would run.
        if (!input.BundledTools.Contains(toolName))
        {
            var message = string.Format(Localizer.Localized("Sync_pg_tools_missing"), ToolVersion(toolName));
            plan.Blockers.Add(new SyncIssue(message));
        }

        // Host tools are chosen before the object list because flags depend on the dumping tool's
        // major. A host pg_dump 15 emits --table for each child even when the bundled tool is
        // pg_16.1.
        var hostTools = PostgreSQLTools(source, target, toolName, input.SourceHost, input.TargetHost, facts.SourceSizeBytes);
        var serverDumpTool = hostTools.Dump;
        // Without a host dump tool, the bundled tag's leading digits give the major, for example
        // 16 from pg_16.1.
        var dumpMajor = serverDumpTool?.Version.Major ?? ToolMajor(toolName);
        var objects = PostgreSQLObjects(input.Scope, facts, dumpMajor);
        // The MySQL-only switches stay off. The dump carries the source encoding, name codes and
        // size. DumpOptions gets the target major, so flags the target cannot restore are left
        // out.
        var dumpSpec = new SyncToolSpec
        {
            Tool = toolName,
            Engine = SyncEngine.PostgreSQL,
            Database = input.SourceDatabase,
            Objects = objects,
            IncludeRoutines = false,
            SetGTIDPurgedOff = false,
            ColumnStatisticsOff = false,
            Host = hostTools.Dump,
            Options = DumpOptions(input, SyncEngine.PostgreSQL, false, dumpMajor, facts.Target.Version.Major, plan),
            DatabaseEncoding = facts.SourceEncoding,
            NameCodes = facts.SourceNameCodes,
            DatabaseBytes = facts.SourceDatabaseBytes,
        };
        // Bundled restore spec with no objects and default options. The restore-list step uses it,
        // and a host restore step carries it alongside the host spec.
        var restoreSpec = new SyncToolSpec
        {
            Tool = toolName,
            Engine = SyncEngine.PostgreSQL,
            Database = input.TargetDatabase,
            Objects = Array.Empty<SyncToolObject>(),
            IncludeRoutines = false,
            SetGTIDPurgedOff = false,
            ColumnStatisticsOff = false,
            DatabaseBytes = facts.TargetDatabaseBytes,
        };
        // The host spec gets its own clone of the options, so a later change to one spec's options
        // does not reach the other. Its Host is null when no host restore fits.
        var hostRestoreSpec = restoreSpec with { Host = hostTools.Restore, Options = restoreSpec.Options.Clone() };
        // Each fallback reason becomes one host note naming the bundled tool that runs instead; a
        // null reason adds nothing.
        AddHostNote(hostTools.DumpReason, "pg_dump", toolName, plan);
        AddHostNote(hostTools.RestoreReason, "pg_restore", toolName, plan);
        // The on-host title needs both a chosen host tool and a host name. Otherwise the title
        // names the bundled tool label and the place, which is the tunnel when the source is
        // reached over SSH.
        var dumpTitle = serverDumpTool is { } dumpHost && input.SourceHost?.Host is { } dumpHostName
            ? string.Format(Localizer.Localized("Sync_step_dump_on_host"), input.SourceDatabase, dumpHost.Label, dumpHostName)
            : string.Format(Localizer.Localized("Sync_step_dump"), input.SourceDatabase, ToolLabel("pg_dump", toolName), Place(input.SourceOverSSH));
        plan.Steps.Add(new SyncStep(SyncStepKind.Dump, SyncSide.Source, dumpTitle, dumpSpec));
        // A host dump is followed by a transfer step that brings the dump from that host.
        if (hostTools.Dump is not null && input.SourceHost?.Host is { } sourceHostName)
            plan.Steps.Add(new SyncStep(SyncStepKind.Download, SyncSide.Source, string.Format(Localizer.Localized("Sync_step_transfer_from"), sourceHostName)));

        // Place(false) labels the list step as local whatever the SSH setting.
        var listTitle = string.Format(Localizer.Localized("Sync_step_list_dump"), ToolLabel("pg_restore", toolName), Place(false));
        plan.Steps.Add(new SyncStep(SyncStepKind.MakeRestoreList, SyncSide.Target, listTitle, restoreSpec));

        var restoreTitle = string.Format(Localizer.Localized("Sync_step_restore"), input.TargetDatabase, ToolLabel("pg_restore", toolName), Place(input.TargetOverSSH));
        // With a host restore tool, the plan uploads and then restores on the host. The restore
        // step also carries the bundled spec and its title.
        if (hostTools.Restore is { } restoreHost && input.TargetHost?.Host is { } targetHostName)
        {
            plan.Steps.Add(new SyncStep(SyncStepKind.Upload, SyncSide.Target, string.Format(Localizer.Localized("Sync_step_transfer_to"), targetHostName), hostRestoreSpec));
            var hostRestoreTitle = string.Format(Localizer.Localized("Sync_step_restore_on_host"), input.TargetDatabase, restoreHost.Label, targetHostName);
            plan.Steps.Add(new SyncStep(SyncStepKind.Restore, SyncSide.Target, hostRestoreTitle, hostRestoreSpec, restoreSpec, restoreTitle));
        }
        else
        {
            plan.Steps.Add(new SyncStep(SyncStepKind.Restore, SyncSide.Target, restoreTitle, hostRestoreSpec));
        }

        // Reapply is added last, after the restore, and only when there are statements to put
        // back.
        if (facts.ReapplyStatements.Count > 0)
        {
            var reapplyTitle = string.Format(Localizer.Localized("Sync_step_reapply_grants"), input.TargetDatabase);
            plan.Steps.Add(new SyncStep(SyncStepKind.ReapplyGrants, SyncSide.Target, reapplyTitle));
        }
    }

    /// <summary>
    /// Warnings common to PostgreSQL restores: the restore-lock warning first, each open
    /// transaction as a conflict, the grant notes, then the pg_dump lock warning when dumps is
    /// true. The file restore passes false because it runs no dump.
    /// </summary>
    private static List<SyncIssue> PostgreSQLWarnings(SyncFacts facts, bool dumps = true)
    {
        var warnings = new List<SyncIssue>
        {
            new(Localizer.Localized("Sync_warn_restore_locks")),
        };
        foreach (var transaction in facts.OpenTransactions)
            warnings.Add(new SyncIssue(transaction, SyncIssue.IssueWeight.Conflict));

        if (facts.ReapplyStatements.Count > 0)
            warnings.Add(new SyncIssue(Localizer.Localized("Sync_warn_grants_put_back")));
        // Each statement that will not be put back gets its own warning, weighted as a loss.
        foreach (var statement in facts.NotReapplied)
            warnings.Add(new SyncIssue(string.Format(Localizer.Localized("Sync_warn_not_put_back"), statement), SyncIssue.IssueWeight.Loss));

        if (dumps)
        {
            warnings.Add(new SyncIssue(DumpLockWarning));
        }

        return warnings;
    }

    /// <summary>The summary lines for the source dump's non-default options and for compressed transfers.</summary>
    private static List<string> DumpOptionLines(SyncPlan plan)
    {
        // Reads the first source-side dump step's spec. A plan without one, such as a file
        // restore, gets no option lines.
        var spec = plan.Steps.FirstOrDefault(step => step.Kind == SyncStepKind.Dump && step.Side == SyncSide.Source)?.Tool;
        if (spec is null)
            return [];

        var lines = new List<string>();
        // Changes compares the adjusted options with the engine's defaults, passing
        // IncludeRoutines along with them.
        var changes = spec.Options.Changes(spec.Engine, spec.IncludeRoutines);
        if (changes.Count > 0)
            lines.Add(string.Format(Localizer.Localized("Sync_dump_options_line"), string.Join(" ", changes)));

        // Compression is mentioned only when some step moves data between a host and here and the
        // options compress transfers for this engine.
        var transfers = plan.Steps.Any(step => step.Kind is SyncStepKind.Download or SyncStepKind.Upload);
        if (transfers && spec.Options.CompressesTransfersFor(spec.Engine))
            lines.Add(Localizer.Localized("Sync_compression_transfer_line"));
        return lines;
    }

    /// <summary>
    /// Returns a clone of the operator's options holding only flags this run can use, plus one
    /// warning per group of dropped flags. Each known flag lands in one bucket, tested in order:
    /// file-only when restoring, too new for the target, too new for the tool, otherwise used. With
    /// toFile set, the first two tests are skipped; a null major skips its test.
    /// </summary>
    private static SyncDumpOptions DumpOptions(SyncPlanInput input, SyncEngine engine, bool toFile, int? toolMajor, int? targetMajor, SyncPlan plan)
    {
        // The clone leaves input.DumpOptions as entered, so the MySQL locking warning and later
        // plans still read the operator's choices.
        var options = input.DumpOptions.Clone();
        // A copy between servers always compresses the dump; a dump to a file keeps the operator's
        // setting.
        if (!toFile)
            options.Compresses = true;

        var used = new List<string>();
        var fileOnly = new List<string>();
        var tooNew = new List<string>();
        var tooNewForTarget = new List<string>();
        var available = options.Flags(engine);
        // Walks the known flag list, so used flags end up in that list's order rather than the
        // order the operator entered them.
        foreach (var definition in SyncDumpFlag.List(engine))
        {
            if (!available.Contains(definition.Flag))
                continue;

            // The target test comes before the tool test. A flag with RestoreSince 15 goes to
            // tooNewForTarget when the target major is 14, even if the tool is new enough.
            if (!toFile && !definition.Restores)
                fileOnly.Add(definition.Flag);
            else if (!toFile && targetMajor is { } targetMajorValue && targetMajorValue < definition.RestoreSince)
                tooNewForTarget.Add(definition.Flag);
            else if (toolMajor is { } major && major < definition.Since)
                tooNew.Add(definition.Flag);
            else
                used.Add(definition.Flag);
        }

        // A flag that needs others goes when none of them is used.
        used = used.Where(flag =>
        {
            // A flag with no needs stays. A flag with needs stays when at least one of them was
            // sorted into used above: a flag needing either X or Y survives when X is used.
            var needs = SyncDumpFlag.Named(flag, engine)?.Needs ?? [];
            return needs.Count == 0 || needs.Any(used.Contains);
        }).ToList();

        // Flags the list does not know pass through unless they are reserved.
        var others = options.Flags(engine).Where(flag => SyncDumpFlag.Named(flag, engine) is null).ToList();
        var reserved = others.Where(flag => SyncDumpFlag.IsReserved(flag, engine)).ToList();
        // SetFlags replaces the engine's flags with the used known flags followed by the
        // unreserved unknown ones.
        options.SetFlags(used.Concat(others.Where(flag => !reserved.Contains(flag))).ToList(), engine);

        if (reserved.Count > 0)
            plan.Warnings.Add(new SyncIssue(string.Format(Localizer.Localized("Sync_flags_reserved"), string.Join(" ", reserved))));
        if (fileOnly.Count > 0)
            plan.Warnings.Add(new SyncIssue(string.Format(Localizer.Localized("Sync_flags_file_only"), string.Join(" ", fileOnly))));
        // The too-new warning names the tool major it was tested against.
        if (toolMajor is { } major2 && tooNew.Count > 0)
            plan.Warnings.Add(new SyncIssue(string.Format(Localizer.Localized("Sync_flags_too_new"), major2, string.Join(" ", tooNew))));
        if (targetMajor is { } target && tooNewForTarget.Count > 0)
            plan.Warnings.Add(new SyncIssue(string.Format(Localizer.Localized("Sync_flags_target_too_old"), target, string.Join(" ", tooNewForTarget))));
        // Only a PostgreSQL copy that replaces existing target tables warns about what each used
        // exclusion flag leaves out of those tables, and each such warning is weighted as a loss.
        if (!toFile && engine == SyncEngine.PostgreSQL && input.Facts.ReplacedTables.Count > 0)
        {
            foreach (var flag in used)
            {
                // Whole database is tested by reference against SyncScope.WholeDatabase, not by
                // IsWholeDatabase. Only the --no-publications case reads it.
                switch (LeftOutOfReplacedTables(flag, ReferenceEquals(input.Scope, SyncScope.WholeDatabase)))
                {
                    case { } comparison:
                        plan.Warnings.Add(new SyncIssue(comparison, SyncIssue.IssueWeight.Loss));
                        break;
                }
            }
        }

        return options;
    }

    /// <summary>The encoding notes: the encoding a new target was created with, and a target encoding that cannot hold the source's.</summary>
    private static List<SyncIssue> EncodingIssues(SyncFacts facts, string target)
    {
        // The new-target encoding note comes first. The mismatch caution follows only when
        // SyncEncoding.Holds says the target encoding cannot hold the source's.
        var issues = new List<SyncIssue>();
        if (facts.NewTargetEncoding is { } created)
            issues.Add(new SyncIssue(string.Format(Localizer.Localized("Sync_new_target_encoding"), target, created)));

        var source = facts.SourceEncoding;
        var receiving = facts.TargetEncoding;
        if (SyncEncoding.Holds(receiving, source))
            return issues;

        // The target encoding fills two placeholders of the localized message.
        var message = string.Format(Localizer.Localized("Sync_encodings_differ"), source, receiving, receiving);
        issues.Add(new SyncIssue(message, SyncIssue.IssueWeight.Caution));
        return issues;
    }

    /// <summary>What a scope of tables leaves out of a table's restore in PostgreSQL, set against the dump option.</summary>
    private static string LeftOutOfReplacedTables(string flag, bool wholeDatabase)
    {
        // Maps a used exclusion flag to its loss message. --no-publications counts only for the
        // whole-database scope; any other flag gives null, which the caller skips.
        switch (flag)
        {
            case "--no-comments":
                return Localizer.Localized("Sync_loss_no_comments");
            case "--no-policies":
                return Localizer.Localized("Sync_loss_no_policies");
            case "--no-publications" when wholeDatabase:
                return Localizer.Localized("Sync_loss_no_publications");
            case "--no-security-labels":
                return Localizer.Localized("Sync_loss_no_security_labels");
            case "--no-unlogged-table-data":
                return Localizer.Localized("Sync_loss_no_unlogged_table_data");
            default:
                return null;
        }
    }

    /// <summary>
    /// Reads the operator's options as entered. It warns only for the two table-locking modes;
    /// every other mode gives null and no warning.
    /// </summary>
    private static string MySQLLockingWarning(SyncDumpOptions options) => options.Locking switch
    {
        SyncDumpOptions.LockingMode.Tables => Localizer.Localized("Sync_warn_lock_tables"),
        SyncDumpOptions.LockingMode.AllTables => Localizer.Localized("Sync_warn_lock_all_tables"),
        _ => null,
    };

    /// <summary>
    /// A property, so each read looks up the localized text afresh. The copy path and the
    /// dump-to-file path share it.
    /// </summary>
    private static string DumpLockWarning => Localizer.Localized("Sync_warn_pg_dump_locks");

    /// <summary>An identifier as psql reads it back unchanged: lower-case words by the bare rule SQL command words use, every other name double-quoted with inner quotes doubled.</summary>
    private static string PostgreSQLIdentifier(string name)
    {
        // A name stays bare when every character is a-z or underscore, or a digit or dollar sign
        // after the first position. pg_trgm stays bare. uuid-ossp and 9x come back quoted, and an
        // empty name comes back as two quote marks.
        var bare = true;
        for (var index = 0; index < name.Length; index++)
        {
            var @char = name[index];
            var letter = @char is >= 'a' and <= 'z';
            var digit = @char is >= '0' and <= '9' || @char == '$';
            if (@char == '_' || letter || (index > 0 && digit))
                continue;

            bare = false;
            break;
        }

        // Inner double quotes are doubled, so a"b becomes "a""b".
        return bare && name.Length > 0 ? name : $"\"{name.Replace("\"", "\"\"")}\"";
    }

    /// <summary>
    /// Plans a MySQL or MariaDB copy: a version blocker, the bundled tool check, an optional target
    /// backup with download, the source dump, an optional download, the dump check, an optional
    /// upload, then the restore through the mysql client. Warnings about transactions, definers,
    /// events and triggers come last.
    /// </summary>
    private static void PlanMySQL(SyncPlanInput input, SyncPlan plan)
    {
        var facts = input.Facts;
        // Compares whole SyncVersion values rather than release lines as the PostgreSQL path does.
        if (facts.Target.Version < facts.Source.Version)
        {
            var message = string.Format(Localizer.Localized("Sync_mysql_target_older"), facts.Target.Engine.RawValue(), facts.Target.Version.ToString(), facts.Source.Version.ToString());
            plan.Blockers.Add(new SyncIssue(message));
        }

        var tool = MySQLTool;
        var dumpTool = MySQLDumpTool(facts.Source);
        var targetDumpTool = MySQLDumpTool(facts.Target);
        // The client, source dump and target dump tags are checked together; Distinct reports a
        // shared tag once. MySQL 8 to MySQL 8 checks only ms_8.0.
        AddMissingTools(input, [tool, dumpTool, targetDumpTool], "Sync_mysql_tools_missing", plan);

        var objects = new List<SyncToolObject>();
        // wholeDatabase also sets IncludeRoutines for the backup, the dump and the restore spec.
        var wholeDatabase = true;
        if (!input.Scope.IsWholeDatabase)
        {
            objects = Unique(input.Scope.Tables.Concat(input.Scope.Views)).Select(name => new SyncToolObject(string.Empty, name)).ToList();
            wholeDatabase = false;
        }

        // The source host's dump tool must have room for the source size. The target client gets
        // null, so its host space is not checked.
        var hostDump = MySQLHostTool(SyncHostToolRole.MySQLDump, facts.Source, input.SourceHost, facts.SourceSizeBytes);
        var (hostClient, clientReason) = MySQLHostTool(SyncHostToolRole.MySQLClient, facts.Target, input.TargetHost, null);

        if (input.BackUpTargetFirst)
        {
            // A whole database backs up every target table; a partial scope only those the target already has.
            List<SyncToolObject> backupObjects = null;
            // backupObjects stays null when there is nothing to back up. An empty list means every
            // target table; a non-empty list names the scope objects the target already has.
            if (input.Scope.IsWholeDatabase)
            {
                if (facts.TargetTables.Count > 0)
                    backupObjects = [];
            }
            else
            {
                var existing = objects.Where(item => facts.TargetTables.Contains(item.Object)).ToList();
                if (existing.Count > 0)
                    backupObjects = existing;
            }

            if (backupObjects is not null)
            {
                // An empty object list sizes the backup as all target table bytes; otherwise only
                // named objects with a known size count. Tables of 10 MB and 20 MB plus one with
                // no entry sum to 30 MB.
                var backedUp = backupObjects.Count == 0 ? facts.TargetTableBytes.Keys.ToList() : backupObjects.Select(item => item.Object).ToList();
                var neededBytes = backedUp.Aggregate(0L, (sum, table) => sum + (facts.TargetTableBytes.TryGetValue(table, out var bytes) ? bytes : 0L));
                // The target host's dump tool must have room for that sum, or the bundled tool
                // runs with the space reason.
                var targetHostDump = MySQLHostTool(SyncHostToolRole.MySQLDump, facts.Target, input.TargetHost, neededBytes);
                // The backup's switches follow the target server and the host tool chosen for it,
                // not the source.
                var dumpFlags = MySQLDumpFlags(facts.Target, targetHostDump.Tool);
                if (targetHostDump.Tool is not null)
                    AddCompressionNote(input, input.TargetHost, plan);
                // The backup takes only two options: events, when the operator asked for them and
                // the source has events, and the transfer compression choice. The operator's other
                // dump options do not apply to it.
                var backupSpec = new SyncToolSpec
                {
                    Tool = targetDumpTool,
                    Engine = facts.Target.Engine,
                    Database = input.TargetDatabase,
                    Objects = backupObjects,
                    IncludeRoutines = wholeDatabase,
                    SetGTIDPurgedOff = dumpFlags.NoGtidPurged,
                    ColumnStatisticsOff = dumpFlags.NoColumnStatistics,
                    SetNamesOnConnect = dumpFlags.SetNames,
                    Host = targetHostDump.Tool,
                    Options = new SyncDumpOptions
                    {
                        IncludesEvents = input.DumpOptions.IncludesEvents && facts.SourceHasEvents,
                        CompressesTransfers = input.DumpOptions.CompressesTransfers,
                    },
                };
                AddHostNote(targetHostDump.Reason, "mysqldump", targetDumpTool, plan);
                var backupTitle = targetHostDump.Tool is { } targetDump && input.TargetHost?.Host is { } backupHostName
                    ? string.Format(Localizer.Localized("Sync_step_backup_on_host"), input.TargetDatabase, targetDump.Label, backupHostName)
                    : string.Format(Localizer.Localized("Sync_step_backup"), input.TargetDatabase, ToolLabel("mysqldump", targetDumpTool), Place(input.TargetOverSSH));
                plan.Steps.Add(new SyncStep(SyncStepKind.BackUpTarget, SyncSide.Target, backupTitle, backupSpec));
                if (targetHostDump.Tool is not null && input.TargetHost?.Host is { } targetHost)
                    plan.Steps.Add(new SyncStep(SyncStepKind.Download, SyncSide.Target, string.Format(Localizer.Localized("Sync_step_download_backup"), targetHost)));
            }
        }

        // The source dump's switches follow the source server and its host tool, computed apart
        // from the backup's.
        var sourceDumpFlags = MySQLDumpFlags(facts.Source, hostDump.Tool);
        var spec = new SyncToolSpec
        {
            Tool = dumpTool,
            Engine = facts.Source.Engine,
            Database = input.SourceDatabase,
            Objects = objects,
            IncludeRoutines = wholeDatabase,
            SetGTIDPurgedOff = sourceDumpFlags.NoGtidPurged,
            ColumnStatisticsOff = sourceDumpFlags.NoColumnStatistics,
            SetNamesOnConnect = sourceDumpFlags.SetNames,
            Host = hostDump.Tool,
            Options = DumpOptions(input, facts.Source.Engine, false, null, null, plan),
        };
        // Locking is read from the operator's options, since DumpOptions only rewrites flags and
        // the compression setting.
        var locking = MySQLLockingWarning(input.DumpOptions);
        if (locking is not null)
            plan.Warnings.Add(new SyncIssue(locking));
        AddHostNote(hostDump.Reason, "mysqldump", dumpTool, plan);
        AddHostNote(clientReason, "mysql", tool, plan);

        var dumpTitle = hostDump.Tool is { } host && input.SourceHost?.Host is { } hostName
            ? string.Format(Localizer.Localized("Sync_step_dump_on_host"), input.SourceDatabase, host.Label, hostName)
            : string.Format(Localizer.Localized("Sync_step_dump"), input.SourceDatabase, ToolLabel("mysqldump", dumpTool), Place(input.SourceOverSSH));
        plan.Steps.Add(new SyncStep(SyncStepKind.Dump, SyncSide.Source, dumpTitle, spec));
        if (hostDump.Tool is not null && input.SourceHost?.Host is { } sourceHost)
            plan.Steps.Add(new SyncStep(SyncStepKind.Download, SyncSide.Source, string.Format(Localizer.Localized("Sync_step_transfer_from"), sourceHost)));
        // The dump check runs locally, after any download, and has no tool spec.
        var checkTitle = string.Format(Localizer.Localized("Sync_step_check_dump"), input.SourceDatabase, Place(false));
        plan.Steps.Add(new SyncStep(SyncStepKind.CheckDump, SyncSide.Source, checkTitle));

        // The restore spec names no objects and keeps both dump-only switches off.
        var reducedSpec = new SyncToolSpec
        {
            Tool = tool,
            Engine = facts.Target.Engine,
            Database = input.TargetDatabase,
            Objects = [],
            IncludeRoutines = wholeDatabase,
            SetGTIDPurgedOff = false,
            ColumnStatisticsOff = false,
        };
        var restoreTitle = string.Format(Localizer.Localized("Sync_step_restore"), input.TargetDatabase, ToolLabel("mysql", tool), Place(input.TargetOverSSH));
        // The source host's compression note is added only when a host dump runs there. The target
        // host's note is added in the host restore branch, and AddCompressionNote skips a text
        // already present.
        if (hostDump.Tool is not null)
            AddCompressionNote(input, input.SourceHost, plan);
        if (hostClient is { } restoreHost && input.TargetHost?.Host is { } targetHostName)
        {
            // The uploaded spec gets cloned options, so setting CompressesTransfers on it leaves
            // reducedSpec's options untouched.
            var uploadedClientSpec = reducedSpec with { Host = hostClient, Options = reducedSpec.Options.Clone() };
            uploadedClientSpec.Options.CompressesTransfers = input.DumpOptions.CompressesTransfers;
            AddCompressionNote(input, input.TargetHost, plan);
            plan.Steps.Add(new SyncStep(SyncStepKind.Upload, SyncSide.Target, string.Format(Localizer.Localized("Sync_step_transfer_to"), targetHostName), uploadedClientSpec));
            var hostRestoreTitle = string.Format(Localizer.Localized("Sync_step_restore_on_host"), input.TargetDatabase, restoreHost.Label, targetHostName);
            plan.Steps.Add(new SyncStep(SyncStepKind.Restore, SyncSide.Target, hostRestoreTitle, uploadedClientSpec, reducedSpec, restoreTitle));
        }
        else
        {
            plan.Steps.Add(new SyncStep(SyncStepKind.Restore, SyncSide.Target, restoreTitle, reducedSpec));
        }

        // Added after the steps, so it follows every warning added while planning.
        plan.Warnings.Add(new SyncIssue(Localizer.Localized("Sync_warn_mysql_no_transaction")));
        var dumped = input.DumpOptions;
        // Warns when the source's objects have definers, or when routines and triggers are dumped
        // and the routines have definers.
        if (facts.SourceHasDefiners || (dumped.IncludesRoutinesAndTriggers && facts.SourceRoutinesHaveDefiners))
            plan.Warnings.Add(new SyncIssue(Localizer.Localized("Sync_warn_source_definers")));
        // Event warnings apply only to a whole-database copy with events included.
        if (dumped.IncludesEvents && wholeDatabase)
        {
            plan.Warnings.Add(new SyncIssue(Localizer.Localized("Sync_warn_event_privilege")));
            if (facts.SourceEventsHaveDefiners)
                plan.Warnings.Add(new SyncIssue(Localizer.Localized("Sync_warn_event_definers")));
        }

        // Replaced tables with triggers lose them when routines and triggers are not dumped, and
        // this is weighted as a loss.
        if (!dumped.IncludesRoutinesAndTriggers && facts.ReplacedTablesHaveTriggers)
            plan.Warnings.Add(new SyncIssue(Localizer.Localized("Sync_warn_triggers_dropped"), SyncIssue.IssueWeight.Loss));
    }

    /// <summary>
    /// Returns three switches for a dump spec. With no host tool, the bundled tool decides: GTID
    /// purge off for MySQL servers, column statistics off when the bundled tag is 8.0 and the
    /// server is MariaDB or older than 8, and SET NAMES never. A MariaDB host tool gets none. A
    /// MySQL host tool always gets GTID off, plus the other two when a tool of 8 or newer meets a
    /// server older than 8, so host mysqldump 8.0 against MySQL 5.7 gives all three.
    /// </summary>
    private static (bool NoGtidPurged, bool NoColumnStatistics, bool SetNames) MySQLDumpFlags(SyncServerFacts server, SyncHostTool tool)
    {
        if (tool is null)
            return (server.Engine == SyncEngine.MySQL, MySQLDumpTool(server) == MySQLTool && (server.Engine == SyncEngine.MariaDB || server.Version.Major < 8), false);

        if (tool.Vendor == SyncEngine.MariaDB)
            return (false, false, false);

        var disable = tool.Version.Major >= 8 && server.Version.Major < 8;
        return (true, disable, disable);
    }

    /// <summary>The bundled dump tool for a MySQL or MariaDB server: the 5.7 tag for MySQL 5, the 8.0 tag for every other server.</summary>
    private static string MySQLDumpTool(SyncServerFacts server) => server is { Engine: SyncEngine.MySQL, Version.Major: 5 } ? MySQL57Tool : MySQLTool;

    /// <summary>
    /// Adds one blocker per distinct missing tag, formatting the given message key with the tag's
    /// version text.
    /// </summary>
    private static void AddMissingTools(SyncPlanInput input, IEnumerable<string> tools, string key, SyncPlan plan)
    {
        foreach (var tool in tools.Distinct())
        {
            if (!input.BundledTools.Contains(tool))
            {
                var message = string.Format(Localizer.Localized(key), ToolVersion(tool));
                plan.Blockers.Add(new SyncIssue(message));
            }
        }
    }

    /// <summary>The archive version this planner ranks a pg_dump major by.</summary>
    public static int PostgreSQLArchive(int major) => major switch
    {
        < 9 => 11,
        < 10 => 12,
        < 12 => 13,
        < 16 => 14,
        16 => 15,
        <= NewestPostgreSQLTools => 16,
        _ => 16 + major - NewestPostgreSQLTools,
    };

    /// <summary>The PostgreSQL tools a source host dumps with and a target host restores with, each null where the bundled tool runs instead, with the reason for that.</summary>
    public static PostgreSQLHostTools PostgreSQLTools(SyncVersion source, SyncVersion target, string bundled, SyncHostInfo sourceHost, SyncHostInfo targetHost, long sourceSize, bool toFile = false)
    {
        // Narrow means a target of 16 or older. Then no tool above major 16 is accepted on either
        // host, so for target 15 a host offering pg_dump 17 and 15 keeps only 15.
        var narrow = target.Major <= 16;
        // Release text for messages: the major alone from 10 on, such as 14, or the full version
        // text before 10.
        var targetRelease = PostgreSQLRelease(target).Major >= 10 ? target.Major.ToString(CultureInfo.InvariantCulture) : target.ToString();
        // The bundled tag's major, 16 for pg_16.1, sets the archive rank a host dump must not
        // exceed.
        var bundledMajor = ToolMajor(bundled);
        var sourceRelease = PostgreSQLRelease(source).Major >= 10 ? source.Major.ToString(CultureInfo.InvariantCulture) : source.ToString();
        string dumpReason = null;
        var dumps = new List<SyncHostTool>();
        // With no source host info, the dump stays bundled and has no reason. An unavailable
        // host's error becomes the reason.
        if (sourceHost is { } sourceInfo)
        {
            if (sourceInfo.Unavailable is { } error)
            {
                dumpReason = error;
            }
            else if (sourceInfo.Probe is { } probe)
            {
                // Candidate pg_dumps, newest first, are narrowed three times: at least the
                // source's release, at least major 10, then no higher archive rank than the
                // bundled major's, and no major above 16 toward a narrow target. Bundled pg_16.1
                // ranks 15, so a host pg_dump 17, ranked 16, does not fit.
                var all = HostTools(probe, SyncHostToolRole.PgDump, SyncEngine.PostgreSQL);
                var newEnough = all.Where(tool => PostgreSQLRelease(tool.Version) >= PostgreSQLRelease(source)).ToList();
                var releases = newEnough.Where(tool => tool.Version.Major >= 10).ToList();
                var fitting = releases.Where(tool => (!narrow || tool.Version.Major <= 16) && PostgreSQLArchive(tool.Version.Major) <= PostgreSQLArchive(bundledMajor)).ToList();
                // Reasons go from the most basic to the most specific. The _file variant of the 16
                // message is chosen when toFile is set.
                if (all.Count == 0)
                    dumpReason = string.Format(Localizer.Localized("Sync_host_no_pg_dump"), sourceInfo.Host);
                else if (newEnough.Count > 0 && releases.Count == 0)
                    dumpReason = string.Format(Localizer.Localized("Sync_host_no_pg_dump_10"), sourceInfo.Host);
                else if (fitting.Count == 0 && narrow && releases.Count > 0 && releases.All(tool => tool.Version.Major > 16) && toFile)
                    dumpReason = string.Format(Localizer.Localized("Sync_host_no_pg_dump_16_file"), sourceInfo.Host, sourceRelease);
                else if (fitting.Count == 0 && narrow && releases.Count > 0 && releases.All(tool => tool.Version.Major > 16))
                    dumpReason = string.Format(Localizer.Localized("Sync_host_no_pg_dump_16"), sourceInfo.Host, targetRelease);
                else if (fitting.Count == 0)
                    dumpReason = string.Format(Localizer.Localized("Sync_host_no_fitting_pg_dump"), sourceInfo.Host, sourceRelease);
                else if (SpaceReason(probe, sourceInfo.Host, sourceSize) is { } reason)
                    dumpReason = reason;
                else
                    dumps = fitting;
            }
        }

        // Host restores need release 9.4 or later and, toward a narrow target, a major of at most
        // 16.
        string restoreReason = null;
        var restores = new List<SyncHostTool>();
        if (targetHost is { } targetInfo)
        {
            if (targetInfo.Unavailable is { } error)
            {
                restoreReason = error;
            }
            else if (targetInfo.Probe is { } probe)
            {
                var all = HostTools(probe, SyncHostToolRole.PgRestore, SyncEngine.PostgreSQL);
                var newEnough = all.Where(tool => PostgreSQLRelease(tool.Version) >= new SyncVersion(9, 4)).ToList();
                var fitting = newEnough.Where(tool => !narrow || tool.Version.Major <= 16).ToList();
                if (all.Count == 0)
                    restoreReason = string.Format(Localizer.Localized("Sync_host_no_pg_restore"), targetInfo.Host);
                else if (newEnough.Count == 0)
                    restoreReason = string.Format(Localizer.Localized("Sync_host_no_pg_restore_94"), targetInfo.Host);
                else if (fitting.Count == 0)
                    restoreReason = string.Format(Localizer.Localized("Sync_host_no_pg_restore_16"), targetInfo.Host, targetRelease);
                else
                    restores = fitting;
            }
        }

        // A restore tool reads an archive of its own version or an older one; toward a narrow target it must also be no older than the dumping tool.
        bool reads(int restoreMajor, int dumpMajor) =>
            (!narrow || restoreMajor >= dumpMajor) && PostgreSQLArchive(restoreMajor) >= PostgreSQLArchive(dumpMajor);

        // Message for a dump archive that no host restore reads. On a narrow target, if some host
        // tool ranks high enough but is older than the dumping tool, it says so with the target
        // release; otherwise it uses the general message. A missing target host shows as an empty
        // name.
        string unreadable(int dumpMajor, string dump)
        {
            if (narrow && restores.Any(tool => PostgreSQLArchive(tool.Version.Major) >= PostgreSQLArchive(dumpMajor)))
                return string.Format(Localizer.Localized("Sync_host_pg_restore_older"), targetHost?.Host ?? "", dump, targetRelease);

            return string.Format(Localizer.Localized("Sync_host_pg_restore_unreadable"), targetHost?.Host ?? "", dump);
        }

        // First choice is a host dump paired with a host restore. Both lists are newest first, so
        // the newest dump with the first restore that reads it wins. Toward target 15, host
        // pg_dump 15 and pg_restore 16 and 14 pick 16, which passes both tests against 15.
        foreach (var dump in dumps)
        {
            if (restores.FirstOrDefault(tool => reads(tool.Version.Major, dump.Version.Major)) is { } restore)
                return new PostgreSQLHostTools(dump, restore, null, null);
        }

        // Next, a host dump whose archive the bundled pg_restore reads. The restore stays bundled
        // with the host's own reason, or with the unreadable message when host restores exist.
        if (dumps.FirstOrDefault(tool => reads(bundledMajor, tool.Version.Major)) is { } fittingDump)
        {
            if (restores.Count == 0)
                return new PostgreSQLHostTools(fittingDump, null, null, restoreReason);

            return new PostgreSQLHostTools(fittingDump, null, null, unreadable(fittingDump.Version.Major, fittingDump.Label));
        }

        // Then a host restore that reads the bundled dump's archive. The dump stays bundled with
        // its reason.
        if (restores.FirstOrDefault(tool => reads(tool.Version.Major, bundledMajor)) is { } picked)
            return new PostgreSQLHostTools(null, picked, dumpReason, null);

        // When nothing pairs and host restores exist, their reason becomes the unreadable message
        // for the bundled dump, labelled with the bundled tag.
        if (restores.Count > 0)
            restoreReason = unreadable(bundledMajor, ToolLabel("pg_dump", bundled));

        return new PostgreSQLHostTools(null, null, dumpReason, restoreReason);
    }

    /// <summary>PostgreSQLTools' result: the host tool that dumps and the one that restores, null where the bundled tool runs, and the reason for each fallback.</summary>
    internal readonly record struct PostgreSQLHostTools(SyncHostTool Dump, SyncHostTool Restore, string DumpReason, string RestoreReason);

    /// <summary>The MySQL or MariaDB tool a host runs for a server, or the reason the bundled tool runs instead.</summary>
    public static (SyncHostTool Tool, string Reason) MySQLHostTool(SyncHostToolRole role, SyncServerFacts server, SyncHostInfo info, long? neededBytes)
    {
        // No host info or no probe means the bundled tool runs with no reason; only an unavailable
        // host gives one.
        if (info is null)
            return (null, null);

        if (info.Unavailable is { } error)
            return (null, error);

        if (info.Probe is not { } probe)
            return (null, null);

        // Names for the messages: the engine text, and the binary by role and vendor, so a MariaDB
        // dump role gives mariadb-dump.
        var engine = server.Engine == SyncEngine.MariaDB ? "MariaDB" : "MySQL";
        var binary = role == SyncHostToolRole.MySQLDump ? server.Engine == SyncEngine.MariaDB ? "mariadb-dump" : "mysqldump" : server.Engine == SyncEngine.MariaDB ? "mariadb" : "mysql";
        var all = HostTools(probe, role, server.Engine);
        if (all.Count == 0)
            return (null, string.Format(Localizer.Localized("Sync_host_no_tool"), engine, binary, info.Host));

        // HostTools keeps only the server's vendor, newest first. A tool must also be at least the
        // server's version.
        var fitting = all.Where(tool => tool.Version >= server.Version).ToList();
        // For a MySQL 5 server, a MySQL dump tool of major 8 or newer fits only when its version
        // text is at or past 8.2.
        if (role == SyncHostToolRole.MySQLDump && server.Engine == SyncEngine.MySQL && server.Version.Major == 5)
            fitting = fitting.Where(tool => tool.Vendor != SyncEngine.MySQL || tool.Version.Major < 8 || IsRelease(tool, [8, 2])).ToList();

        if (fitting.Count == 0)
            return (null, string.Format(Localizer.Localized("Sync_host_no_fitting_tool"), engine, binary, info.Host, engine, server.Version.ToString()));

        // From the fitting tools, newest first, the first MariaDB tool or the first whose version
        // text is at or past 5.7.11 is taken.
        var held = fitting.FirstOrDefault(tool => tool.Vendor == SyncEngine.MariaDB || IsRelease(tool, [5, 7, 11]));
        if (held is null)
            return (null, string.Format(Localizer.Localized("Sync_host_no_tool_5711"), engine, binary, info.Host));

        // The space check runs only when a size is given, and it runs after a tool is found.
        if (neededBytes is { } needed && SpaceReason(probe, info.Host, needed) is { } reason)
            return (null, reason);

        return (held, null);
    }

    /// <summary>Whether the tool's version text is at or past the given release numbers.</summary>
    private static bool IsRelease(SyncHostTool tool, int[] numbers)
    {
        // Parts that are not plain integers count as 0, so 8.0.36-log splits into 8, 0, 0. Empty
        // parts from doubled dots are dropped.
        var numbers2 = tool.VersionText.Split(['.'], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => SwiftInt(part) ?? 0)
            .ToList();
        // Compares part by part: the first differing part decides, missing parts count as 0, and
        // equal through all given numbers means true. 5.7.11 against [5, 7, 11] is true; 5.7 is
        // false.
        for (var index = 0; index < numbers.Length; index++)
        {
            var element = numbers[index];
            var actual = index < numbers2.Count ? numbers2[index] : 0;
            if (actual != element)
                return actual > element;
        }

        return true;
    }

    /// <summary>Whether a MariaDB tool is at or past the patch release its line needs, or on a line newer than 11.4.</summary>
    public static bool KnowsMariaDBSandboxLine(SyncHostTool tool)
    {
        // Only MariaDB tools can pass; any MySQL tool gives false.
        if (tool.Vendor != SyncEngine.MariaDB)
            return false;

        // Keys are matched against the text of tool.Version. A tool on a listed line needs at
        // least that patch in its version text: a 10.6 tool needs 10.6.18 or later.
        var sandboxPatches = new Dictionary<string, int>
        {
            ["10.4"] = 34,
            ["10.5"] = 25,
            ["10.6"] = 18,
            ["10.11"] = 8,
            ["11.0"] = 6,
            ["11.1"] = 5,
            ["11.2"] = 4,
            ["11.4"] = 2,
        };
        if (sandboxPatches.TryGetValue(tool.Version.ToString(), out var patch))
            return IsRelease(tool, [tool.Version.Major, tool.Version.Minor, patch]);

        // A version whose text is not a key passes only when it is above 11.4.
        return tool.Version > new SyncVersion(11, 4);
    }

    /// <summary>The host's tools of one role and vendor, newest first.</summary>
    private static List<SyncHostTool> HostTools(SyncHostProbe probe, SyncHostToolRole role, SyncEngine vendor) =>
        probe.Tools.Where(tool => tool.Role == role && tool.Vendor == vendor).OrderByDescending(tool => tool.Version).ToList();

    /// <summary>Why a host lacks the space a run needs, or null when it has enough or its free space is unknown.</summary>
    public static string SpaceReason(SyncHostProbe probe, string host, long needed)
    {
        // Unknown free space never blocks. The message clamps a negative free count to zero.
        if (probe.FreeBytes is { } free && free < needed)
            return string.Format(Localizer.Localized("Sync_host_no_space"), probe.TempFolder, host, SyncFormat.Bytes(needed), SyncFormat.Bytes(Math.Max(free, 0)));

        return null;
    }

    /// <summary>A host tool's fallback sentence for the plan screen: the reason, and the bundled tool that runs instead.</summary>
    public static string FallbackSentence(string reason, string binary, string tool) => string.Format(Localizer.Localized("Sync_host_fallback"), reason, ToolLabel(binary, tool));

    /// <summary>The sentence for a host that has no compressor for transfers.</summary>
    public static string NoCompressorSentence(string host) => string.Format(Localizer.Localized("Sync_host_no_gzip"), host);

    /// <summary>Notes once that a probed host has no compressor for transfers the options want compressed.</summary>
    private static void AddCompressionNote(SyncPlanInput input, SyncHostInfo host, SyncPlan plan)
    {
        // Unprobed hosts get no note; neither do options that do not compress, or a probe that
        // found a compressor.
        if (host?.Probe is not { } probe)
            return;

        if (!input.DumpOptions.CompressesTransfers || probe.Compressor is not null)
            return;

        var note = NoCompressorSentence(host.Host);
        // The text check keeps one note per host, even when the host is passed for both the backup
        // and the restore.
        if (!plan.HostNotes.Contains(note))
            plan.HostNotes.Add(note);
    }

    /// <summary>Keeps a tool's sentence on the plan once.</summary>
    private static void AddHostNote(string reason, string binary, string tool, SyncPlan plan)
    {
        // A null reason means the host tool runs, or no host or probe was given, so there is
        // nothing to note.
        if (reason is null)
            return;

        var note = FallbackSentence(reason, binary, tool);
        if (!plan.HostNotes.Contains(note))
            plan.HostNotes.Add(note);
    }

    /// <summary>The message for a file that holds plain SQL.</summary>
    public static string PlainSQLMessage(string name) => string.Format(Localizer.Localized("Sync_file_plain_sql"), name);

    /// <summary>The plan for loading a dump the operator has on disk: what the file holds against the target, the steps its kind calls for, and the source side's lines speaking of the file instead of the database.</summary>
    private static SyncPlan PlanRestoreFile(SyncPlanInput input, SyncDumpFileFacts file)
    {
        // Only a PostgreSQL archive onto PostgreSQL, or SQL text onto a MySQL-family target,
        // reaches an engine planner. Every other pairing adds one blocker and no steps.
        var facts = input.Facts;
        var plan = new SyncPlan();
        var engine = facts.Target.Engine;
        switch (file.Format.Kind)
        {
            case SyncDumpFormat.FormatKind.Unknown:
                plan.Blockers.Add(new SyncIssue(file.Format.Reason));
                break;
            case SyncDumpFormat.FormatKind.PostgreSQLText:
                // Plain PostgreSQL SQL blocks even on a PostgreSQL target, with the plain SQL
                // message.
                if (engine == SyncEngine.PostgreSQL)
                    plan.Blockers.Add(new SyncIssue(PlainSQLMessage(file.Name)));
                else
                {
                    var message = string.Format(Localizer.Localized("Sync_file_pg_text_wrong_target"), file.Name, engine.RawValue());
                    plan.Blockers.Add(new SyncIssue(message));
                }
                break;
            case SyncDumpFormat.FormatKind.PostgreSQLArchive:
                if (engine != SyncEngine.PostgreSQL)
                {
                    var message = string.Format(Localizer.Localized("Sync_file_pg_archive_wrong_target"), file.Name, engine.RawValue());
                    plan.Blockers.Add(new SyncIssue(message));
                }
                else
                {
                    plan.Losses = facts.Losses.ToList();
                    plan.TargetOnly = facts.TargetOnly.ToList();
                    PlanPostgreSQLFile(input, file, plan);
                }
                break;
            case SyncDumpFormat.FormatKind.SqlText:
                // SQL text on a non-MySQL target names the file's engine when it is MySQL-family;
                // otherwise it gets the plain SQL message.
                if (!engine.IsMySQLFamily())
                {
                    if (file.Engine is { } other && other.IsMySQLFamily())
                    {
                        var message = string.Format(Localizer.Localized("Sync_file_mysql_wrong_target"), file.Name, other.RawValue(), engine.RawValue());
                        plan.Blockers.Add(new SyncIssue(message));
                    }
                    else
                        plan.Blockers.Add(new SyncIssue(PlainSQLMessage(file.Name)));
                }
                else
                {
                    plan.Losses = facts.Losses.ToList();
                    plan.TargetOnly = facts.TargetOnly.ToList();
                    PlanMySQLFile(input, file, plan);
                }
                break;
        }

        // Steps exist exactly when an engine planner ran, since both always add a restore step.
        // Without steps, the plan holds the format blocker and the side lines only.
        if (plan.Steps.Count == 0)
        {
            plan.Sides = FileSideLines(input, file);
            plan.Summary = plan.Sides.ToList();
            return plan;
        }

        AddDependents(input, plan);
        foreach (var mismatch in facts.ColumnTypeMismatches)
            plan.Blockers.Add(new SyncIssue(mismatch));
        foreach (var warning in facts.Warnings)
            plan.Warnings.Add(new SyncIssue(warning));
        foreach (var caution in facts.Cautions)
            plan.Warnings.Add(new SyncIssue(caution, SyncIssue.IssueWeight.Caution));
        plan.Warnings.AddRange(EncodingIssues(facts, input.TargetDatabase));
        foreach (var owner in facts.OwnerChanges)
            plan.Warnings.Add(new SyncIssue(owner, SyncIssue.IssueWeight.Caution));
        // Only a gzip file needs local room for its decompressed size.
        if (file.IsGzip && file.DecompressedBytes > input.FreeBytes)
        {
            var message = string.Format(Localizer.Localized("Sync_decompress_space_local"), file.Name, SyncFormat.Bytes(file.DecompressedBytes), SyncFormat.Bytes(Math.Max(input.FreeBytes, 0)));
            plan.Blockers.Add(new SyncIssue(message));
        }

        // A PostgreSQL archive restores by a list settled against the schemas the dump carries, so the chips show the relations that list will name.
        var relations = file.Relations ?? [];
        if (file.Format.Kind == SyncDumpFormat.FormatKind.PostgreSQLArchive)
        {
            // Settled takes the dump's relations, the dump's schema names and the target tables.
            // Its result is sorted for the chips, while SQL files keep the order of their relation
            // list.
            relations = SyncRestoreList.Settled(
                new HashSet<SyncObjectName>(relations),
                new HashSet<string>(file.Schemas.Select(schema => schema.Name)),
                facts.TargetTables.ToList())
                .ToList();
            relations.Sort();
        }

        foreach (var name in relations)
        {
            if (facts.TargetTables.Contains(name))
                plan.Replaced.Add(name);
            else
                plan.Created.Add(name);
        }

        // Any replaced table adds a single caution, whatever the count.
        if (plan.Replaced.Count > 0)
            plan.Warnings.Add(new SyncIssue(Localizer.Localized("Sync_warn_file_not_compared"), SyncIssue.IssueWeight.Caution));
        plan.Sides = FileSideLines(input, file);
        plan.Summary = plan.Sides.Concat(plan.HostNotes).Concat(plan.Steps.Select(step => step.Title)).ToList();
        return plan;
    }

    /// <summary>The step that unpacks a gzip-wrapped dump before the steps that read it.</summary>
    private static void AddDecompress(SyncDumpFileFacts file, SyncPlan plan)
    {
        if (!file.IsGzip)
            return;

        // Decompress is a local, source-side step. Callers add it before the list or restore
        // steps.
        var title = string.Format(Localizer.Localized("Sync_step_decompress"), file.Name, Place(false));
        plan.Steps.Add(new SyncStep(SyncStepKind.Decompress, SyncSide.Source, title));
    }

    /// <summary>
    /// Checks a PostgreSQL archive against the target, then builds optional decompress, a restore
    /// list by the bundled pg_restore, an optional upload, the restore and an optional grant
    /// reapply. The file's server version is checked only when the file records one.
    /// </summary>
    private static void PlanPostgreSQLFile(SyncPlanInput input, SyncDumpFileFacts file, SyncPlan plan)
    {
        var facts = input.Facts;
        var target = facts.Target.Version;
        if (target < OldestPostgreSQLTarget)
        {
            var message = string.Format(Localizer.Localized("Sync_pg_target_too_old"), target.ToString());
            plan.Blockers.Add(new SyncIssue(message));
        }

        if (file.ServerVersion is { } source && PostgreSQLRelease(target) < PostgreSQLRelease(source))
        {
            var message = string.Format(Localizer.Localized("Sync_pg_target_older_file"), target.ToString(), source.ToString(), file.Name);
            plan.Blockers.Add(new SyncIssue(message));
        }

        // The tool follows the target: 16 or older gets pg_16.1, newer gets pg_18.1. Its archive
        // rank is the ceiling, 15 for pg_16.1.
        var toolName = target.Major <= 16 ? "pg_16.1" : "pg_18.1";
        var toolArchive = PostgreSQLArchive(ToolMajor(toolName));
        // A missing archive version blocks, and then 0 is passed on. An archive ranked 16 toward
        // target 15 gets the needs-16 message; toward target 18, pg_18.1 ranks 16 and it passes.
        var archive = file.ArchiveVersion.GetValueOrDefault();
        if (file.ArchiveVersion is null)
            plan.Blockers.Add(new SyncIssue(string.Format(Localizer.Localized("Sync_file_no_archive_version"), file.Name)));
        else if (archive > toolArchive && target.Major <= 16)
        {
            var message = string.Format(Localizer.Localized("Sync_file_archive_needs_16"), file.Name, archive, target.ToString());
            plan.Blockers.Add(new SyncIssue(message));
        }
        else if (archive > toolArchive)
        {
            var message = string.Format(Localizer.Localized("Sync_file_archive_too_new"), file.Name, archive, ToolVersion(toolName));
            plan.Blockers.Add(new SyncIssue(message));
        }

        if (!input.BundledTools.Contains(toolName))
        {
            var message = string.Format(Localizer.Localized("Sync_pg_restore_missing"), ToolVersion(toolName));
            plan.Blockers.Add(new SyncIssue(message));
        }

        // Passes false: no dump runs, so the pg_dump lock warning is left out.
        plan.Warnings.AddRange(PostgreSQLWarnings(facts, false));
        // Only extensions missing from the target are reported, with no version comparison.
        // Duplicates in the file's list are reported once.
        foreach (var extension in file.Extensions.Distinct().OrderBy(extension => extension, StringComparer.Ordinal))
        {
            if (facts.TargetExtensions.ContainsKey(extension))
                continue;

            if (facts.TargetIsNew)
            {
                var message = string.Format(Localizer.Localized("Sync_file_extension_missing_new_target"), file.Name, extension, input.TargetDatabase, PostgreSQLIdentifier(extension), file.Name, input.TargetDatabase);
                plan.Blockers.Add(new SyncIssue(message));
            }
            else
            {
                var message = string.Format(Localizer.Localized("Sync_file_extension_missing_target"), file.Name, extension, PostgreSQLIdentifier(extension));
                plan.Blockers.Add(new SyncIssue(message));
            }
        }

        // A target role without CREATEDB blocks the restore.
        if (facts.TargetRoleWithoutCreateDB is { } lacking)
        {
            // Same role message as the copy path, with the file name where the source database
            // would be.
            var message = string.Format(Localizer.Localized("Sync_role_without_createdb"), lacking, input.TargetDatabase, input.TargetDatabase, file.Name, input.TargetDatabase);
            plan.Blockers.Add(new SyncIssue(message));
        }

        // More relations than the target's lock slots block the restore before it starts.
        if (facts.Target.LockSlots is { } slots)
        {
            var relations = facts.SourceRelationCount + facts.TargetRelationCount;
            if (relations > slots)
            {
                var message = string.Format(Localizer.Localized("Sync_restore_lock_slots"), relations, slots);
                plan.Blockers.Add(new SyncIssue(message));
            }
        }

        // The host pg_restore is picked by the file's archive rank and the release that dumped it.
        var fileTools = PostgreSQLFileRestoreTool(archive, file.DumpedBy, target, input.TargetHost);
        var fileHostTool = fileTools.Tool;
        var fileReason = fileTools.Reason;

        // The archive is restored by a list the bundled pg_restore makes, on the host's pg_restore when one fits.
        var tocSpec = new SyncToolSpec
        {
            Tool = toolName,
            Engine = SyncEngine.PostgreSQL,
            Database = input.TargetDatabase,
            Objects = [],
            IncludeRoutines = false,
            SetGTIDPurgedOff = false,
            ColumnStatisticsOff = false,
            DatabaseBytes = facts.TargetDatabaseBytes,
        };
        // The host spec gets its own cloned options; Host is null when no host tool fits.
        var tocHostSpec = tocSpec with { Host = fileHostTool, Options = tocSpec.Options.Clone() };
        AddHostNote(fileReason, "pg_restore", toolName, plan);
        AddDecompress(file, plan);
        var listTitle = string.Format(Localizer.Localized("Sync_step_list_dump"), ToolLabel("pg_restore", toolName), Place(false));
        // The list step comes after decompress and before any upload.
        plan.Steps.Add(new SyncStep(SyncStepKind.MakeRestoreList, SyncSide.Target, listTitle, tocSpec));
        var restoreTitle = string.Format(Localizer.Localized("Sync_step_restore_file"), file.Name, input.TargetDatabase, ToolLabel("pg_restore", toolName), Place(input.TargetOverSSH));
        if (fileHostTool is not null && input.TargetHost?.Host is { } targetHost)
        {
            plan.Steps.Add(new SyncStep(SyncStepKind.Upload, SyncSide.Target, string.Format(Localizer.Localized("Sync_step_upload_file"), file.Name, targetHost), tocHostSpec));
            var hostTitle = string.Format(Localizer.Localized("Sync_step_restore_file_on_host"), file.Name, input.TargetDatabase, fileHostTool.Label, targetHost);
            plan.Steps.Add(new SyncStep(SyncStepKind.Restore, SyncSide.Target, hostTitle, tocHostSpec, tocSpec, restoreTitle));
        }
        else
            plan.Steps.Add(new SyncStep(SyncStepKind.Restore, SyncSide.Target, restoreTitle, tocHostSpec));

        if (facts.ReapplyStatements.Count > 0)
        {
            var reapplyTitle = string.Format(Localizer.Localized("Sync_step_reapply_grants"), input.TargetDatabase);
            plan.Steps.Add(new SyncStep(SyncStepKind.ReapplyGrants, SyncSide.Target, reapplyTitle));
        }
    }

    /// <summary>The target host's pg_restore that reads the file's archive, or the reason the bundled one runs instead; toward a narrow target it must also be no older than the release that dumped the file.</summary>
    public static (SyncHostTool Tool, string Reason) PostgreSQLFileRestoreTool(int archive, SyncVersion? dumpedBy, SyncVersion target, SyncHostInfo info)
    {
        // No host, an unavailable host, or an unprobed host behave as in MySQLHostTool.
        if (info is null)
            return (null, null);

        if (info.Unavailable is { } error)
            return (null, error);

        if (info.Probe is not { } probe)
            return (null, null);

        // Narrow rule and release text as in PostgreSQLTools.
        var narrow = target.Major <= 16;
        var targetRelease = PostgreSQLRelease(target).Major >= 10 ? target.Major.ToString(CultureInfo.InvariantCulture) : target.ToString();
        var all = HostTools(probe, SyncHostToolRole.PgRestore, SyncEngine.PostgreSQL);
        var newEnough = all.Where(tool => PostgreSQLRelease(tool.Version) >= new SyncVersion(9, 4)).ToList();
        var fitting = newEnough.Where(tool => !narrow || tool.Version.Major <= 16).ToList();
        if (all.Count == 0)
            return (null, string.Format(Localizer.Localized("Sync_host_no_pg_restore"), info.Host));

        if (newEnough.Count == 0)
            return (null, string.Format(Localizer.Localized("Sync_host_no_pg_restore_94"), info.Host));

        if (fitting.Count == 0)
            return (null, string.Format(Localizer.Localized("Sync_host_no_pg_restore_16"), info.Host, targetRelease));

        // The newest fitting tool whose rank is at least the archive's wins. Toward a narrow
        // target, it must also be no older than the dumping release when known. An archive ranked
        // 14 toward target 15 rejects a host pg_restore 14, ranked 13.
        var tool = fitting.Where(candidate =>
        {
            if (PostgreSQLArchive(candidate.Version.Major) < archive)
                return false;

            if (narrow && dumpedBy is { } dumped && PostgreSQLRelease(candidate.Version) < PostgreSQLRelease(dumped))
                return false;

            return true;
        }).FirstOrDefault();
        if (tool is null)
            return (null, string.Format(Localizer.Localized("Sync_host_pg_restore_archive"), info.Host, archive));

        return (tool, null);
    }

    /// <summary>
    /// Checks a SQL dump against a MySQL-family target, backs up target objects the file touches,
    /// then restores through the mysql client.
    /// </summary>
    private static void PlanMySQLFile(SyncPlanInput input, SyncDumpFileFacts file, SyncPlan plan)
    {
        var facts = input.Facts;
        // A file that also writes other databases blocks, naming up to five of them.
        if (file.OtherDatabases.Count > 0)
        {
            var message = string.Format(Localizer.Localized("Sync_file_other_databases"), file.Name, NameList(file.OtherDatabases), input.TargetDatabase);
            plan.Blockers.Add(new SyncIssue(message));
        }

        // A file from the other vendor only warns and skips the version check. With the same
        // vendor or an unknown one, the file's server version is compared when present.
        if (file.Engine is { } engine && engine != facts.Target.Engine)
        {
            var message = string.Format(Localizer.Localized("Sync_file_other_vendor"), file.Name, engine.RawValue(), facts.Target.Engine.RawValue());
            plan.Warnings.Add(new SyncIssue(message));
        }
        else if (file.ServerVersion is { } server && facts.Target.Version < server)
        {
            var message = string.Format(Localizer.Localized("Sync_mysql_target_older_file"), facts.Target.Engine.RawValue(), facts.Target.Version.ToString(), server.ToString(), file.Name);
            plan.Blockers.Add(new SyncIssue(message));
        }

        // An incomplete file blocks an unattended run but only adds a caution to an attended one.
        if (!file.IsComplete)
        {
            var message = string.Format(Localizer.Localized("Sync_file_incomplete"), file.Name);
            if (input.IsUnattended)
                plan.Blockers.Add(new SyncIssue(message));
            else
                plan.Warnings.Add(new SyncIssue(message, SyncIssue.IssueWeight.Caution));
        }

        var tool = MySQLTool;
        // The backup dump tool follows the target server, since the backup reads the target.
        var dumpTool = MySQLDumpTool(facts.Target);
        AddMissingTools(input, [tool, dumpTool], "Sync_mysql_tools_missing", plan);

        var (clientHost, clientReason) = MySQLHostTool(SyncHostToolRole.MySQLClient, facts.Target, input.TargetHost, null);
        // Backup objects are the file's tables, views, sequences and written tables that the
        // target already has as tables or sequences. A null Tables counts as empty, and duplicates
        // count once.
        var objects = Unique(((IEnumerable<SyncObjectName>)(file.Tables ?? [])).Concat(file.Views).Concat(file.Sequences).Concat(file.WrittenTables))
            .Where(name => facts.TargetTables.Contains(name) || facts.TargetSequences.Contains(name))
            .Select(name => new SyncToolObject(string.Empty, name))
            .ToList();
        // No backup is planned when none of the touched objects exists on the target yet.
        if (input.BackUpTargetFirst && objects.Count > 0)
        {
            var neededBytes = objects.Aggregate(0L, (sum, item) => sum + (facts.TargetTableBytes.TryGetValue(item.Object, out var bytes) ? bytes : 0L));
            var targetHostDump = MySQLHostTool(SyncHostToolRole.MySQLDump, facts.Target, input.TargetHost, neededBytes);
            var dumpFlags = MySQLDumpFlags(facts.Target, targetHostDump.Tool);
            var backupSpec = new SyncToolSpec
            {
                Tool = dumpTool,
                Engine = facts.Target.Engine,
                Database = input.TargetDatabase,
                Objects = objects,
                IncludeRoutines = file.HasRoutines || file.HasEvents,
                SetGTIDPurgedOff = dumpFlags.NoGtidPurged,
                ColumnStatisticsOff = dumpFlags.NoColumnStatistics,
                SetNamesOnConnect = dumpFlags.SetNames,
                Host = targetHostDump.Tool,
                Options = new SyncDumpOptions { IncludesEvents = file.HasEvents },
            };
            AddHostNote(targetHostDump.Reason, "mysqldump", dumpTool, plan);
            var backupTitle = targetHostDump.Tool is { } targetDump && input.TargetHost?.Host is { } backupHostName
                ? string.Format(Localizer.Localized("Sync_step_backup_on_host"), input.TargetDatabase, targetDump.Label, backupHostName)
                : string.Format(Localizer.Localized("Sync_step_backup"), input.TargetDatabase, ToolLabel("mysqldump", dumpTool), Place(input.TargetOverSSH));
            plan.Steps.Add(new SyncStep(SyncStepKind.BackUpTarget, SyncSide.Target, backupTitle, backupSpec));
            if (targetHostDump.Tool is not null && input.TargetHost?.Host is { } targetHost)
                plan.Steps.Add(new SyncStep(SyncStepKind.Download, SyncSide.Target, string.Format(Localizer.Localized("Sync_step_download_backup"), targetHost)));
        }

        // copiesFile is false only when a host client runs and KnowsMariaDBSandboxLine holds for
        // it. In every other case, a file that starts with that line, is not gzip and is not on
        // the work volume must fit local free space.
        var copiesFile = clientHost is null || !KnowsMariaDBSandboxLine(clientHost);
        if (file.StartsWithSandboxLine && !file.IsGzip && !input.SourceFileOnWorkVolume && copiesFile && file.Size > input.FreeBytes)
        {
            var size = string.Format(Localizer.Localized("Sync_file_sandbox_copy_space"), file.Name, SyncFormat.Bytes(file.Size), SyncFormat.Bytes(Math.Max(input.FreeBytes, 0)));
            plan.Blockers.Add(new SyncIssue(size));
        }

        // Decompress comes after the backup steps and before the restore.
        AddDecompress(file, plan);
        AddHostNote(clientReason, "mysql", tool, plan);
        var restoreSpec = new SyncToolSpec
        {
            Tool = tool,
            Engine = facts.Target.Engine,
            Database = input.TargetDatabase,
            Objects = [],
            IncludeRoutines = file.HasRoutines,
            SetGTIDPurgedOff = false,
            ColumnStatisticsOff = false,
        };
        var restoreTitle = string.Format(Localizer.Localized("Sync_step_restore_file"), file.Name, input.TargetDatabase, ToolLabel("mysql", tool), Place(input.TargetOverSSH));
        if (clientHost is { } restoreHost && input.TargetHost?.Host is { } targetHostName)
        {
            // The uploaded spec gets cloned options, leaving restoreSpec's untouched.
            var uploadSpec = restoreSpec with { Host = clientHost, Options = restoreSpec.Options.Clone() };
            plan.Steps.Add(new SyncStep(SyncStepKind.Upload, SyncSide.Target, string.Format(Localizer.Localized("Sync_step_upload_file"), file.Name, targetHostName), uploadSpec));
            var hostRestoreTitle = string.Format(Localizer.Localized("Sync_step_restore_file_on_host"), file.Name, input.TargetDatabase, restoreHost.Label, targetHostName);
            plan.Steps.Add(new SyncStep(SyncStepKind.Restore, SyncSide.Target, hostRestoreTitle, uploadSpec, restoreSpec, restoreTitle));
        }
        else
        {
            plan.Steps.Add(new SyncStep(SyncStepKind.Restore, SyncSide.Target, restoreTitle, restoreSpec));
        }

        plan.Warnings.Add(new SyncIssue(Localizer.Localized("Sync_warn_mysql_no_transaction")));
        // The definers warning names the file rather than the source database.
        if (facts.SourceHasDefiners)
        {
            var message = string.Format(Localizer.Localized("Sync_warn_file_definers"), file.Name);
            plan.Warnings.Add(new SyncIssue(message));
        }
    }

    /// <summary>
    /// Plans dumping the source into a file: engine checks, one dump (with a download when run on
    /// the source host), a dump check for MySQL, then the save step and folder and space checks.
    /// </summary>
    private static SyncPlan PlanDumpToFile(SyncPlanInput input, SyncFileTarget target)
    {
        var facts = input.Facts;
        var plan = new SyncPlan();
        var sourceVersion = facts.Source.Version;
        switch (facts.Source.Engine)
        {
            case SyncEngine.PostgreSQL:
                if (sourceVersion < OldestPostgreSQLSource)
                {
                    var message = string.Format(Localizer.Localized("Sync_pg_source_too_old"), sourceVersion.ToString());
                    plan.Blockers.Add(new SyncIssue(message));
                }

                if (sourceVersion.Major > NewestPostgreSQLTools)
                {
                    var message = string.Format(Localizer.Localized("Sync_pg_source_too_new"), sourceVersion.ToString(), NewestPostgreSQLTools);
                    plan.Blockers.Add(new SyncIssue(message));
                }

                // The tool is picked by the source major here, since no target server is involved.
                var toolName = sourceVersion.Major <= 16 ? "pg_16.1" : "pg_18.1";
                if (!input.BundledTools.Contains(toolName))
                {
                    var message = string.Format(Localizer.Localized("Sync_pg_dump_missing"), ToolVersion(toolName));
                    plan.Blockers.Add(new SyncIssue(message));
                }

                // Passes the source version for both versions and no target host, so only the dump
                // side is chosen. toFile selects the file wording of the 16 message.
                var serverHostTools = PostgreSQLTools(sourceVersion, sourceVersion, toolName, input.SourceHost, null, facts.SourceSizeBytes, true);
                var serverDumpTool = serverHostTools.Dump;
                var dumpMajor = serverDumpTool?.Version.Major ?? ToolMajor(toolName);
                var objects = PostgreSQLObjects(input.Scope, facts, dumpMajor);
                var dumpSpec = new SyncToolSpec
                {
                    Tool = toolName,
                    Engine = SyncEngine.PostgreSQL,
                    Database = input.SourceDatabase,
                    Objects = objects,
                    IncludeRoutines = false,
                    SetGTIDPurgedOff = false,
                    ColumnStatisticsOff = false,
                    Host = serverHostTools.Dump,
                    Options = DumpOptions(input, SyncEngine.PostgreSQL, true, dumpMajor, null, plan),
                    DatabaseEncoding = facts.SourceEncoding,
                    NameCodes = facts.SourceNameCodes,
                    DatabaseBytes = facts.SourceDatabaseBytes,
                };
                AddHostNote(serverHostTools.DumpReason, "pg_dump", toolName, plan);
                AddDumpSteps(input, dumpSpec, "pg_dump", plan);
                // Added after the steps, so it follows any flag warnings from DumpOptions.
                plan.Warnings.Add(new SyncIssue(DumpLockWarning));
                break;
            case SyncEngine.MySQL or SyncEngine.MariaDB:
                var dumpTool = MySQLDumpTool(facts.Source);
                // Only the dump tool is checked; no client runs for a file.
                AddMissingTools(input, [dumpTool], "Sync_mysqldump_missing", plan);

                var mysqlObjects = new List<SyncToolObject>();
                var wholeDatabase = true;
                if (!input.Scope.IsWholeDatabase)
                {
                    mysqlObjects = Unique(input.Scope.Tables.Concat(input.Scope.Views)).Select(name => new SyncToolObject(string.Empty, name)).ToList();
                    wholeDatabase = false;
                }

                var mysqlHostTool = MySQLHostTool(SyncHostToolRole.MySQLDump, facts.Source, input.SourceHost, facts.SourceSizeBytes);
                var mysqlFlags = MySQLDumpFlags(facts.Source, mysqlHostTool.Tool);
                var mysqlDumpSpec = new SyncToolSpec
                {
                    Tool = dumpTool,
                    Engine = facts.Source.Engine,
                    Database = input.SourceDatabase,
                    Objects = mysqlObjects,
                    IncludeRoutines = wholeDatabase,
                    SetGTIDPurgedOff = mysqlFlags.NoGtidPurged,
                    ColumnStatisticsOff = mysqlFlags.NoColumnStatistics,
                    SetNamesOnConnect = mysqlFlags.SetNames,
                    Host = mysqlHostTool.Tool,
                    Options = DumpOptions(input, facts.Source.Engine, true, null, null, plan),
                };
                var locking = MySQLLockingWarning(input.DumpOptions);
                if (locking is not null)
                    plan.Warnings.Add(new SyncIssue(locking));
                AddHostNote(mysqlHostTool.Reason, "mysqldump", dumpTool, plan);
                if (mysqlHostTool.Tool is not null)
                    AddCompressionNote(input, input.SourceHost, plan);
                AddDumpSteps(input, mysqlDumpSpec, "mysqldump", plan);
                var checkTitle = string.Format(Localizer.Localized("Sync_step_check_dump"), input.SourceDatabase, Place(false));
                plan.Steps.Add(new SyncStep(SyncStepKind.CheckDump, SyncSide.Source, checkTitle));
                break;
        }

        var path = DisplayPath(target.FilePath);
        var saveTitle = string.Format(Localizer.Localized("Sync_step_save_file"), path);
        // Save is the last step, and it is added for both engines.
        plan.Steps.Add(new SyncStep(SyncStepKind.SaveFile, SyncSide.Target, saveTitle));
        if (!target.IsWritable)
        {
            var message = string.Format(Localizer.Localized("Sync_folder_not_writable"), DisplayPath(target.Folder));
            plan.Blockers.Add(new SyncIssue(message));
        }

        // The chosen folder must hold the source size. When that folder is not on the work volume,
        // local free space must hold it too.
        if (facts.SourceSizeBytes > target.FreeBytes)
        {
            var message = string.Format(Localizer.Localized("Sync_dump_space_folder"), SyncFormat.Bytes(facts.SourceSizeBytes), DisplayPath(target.Folder), SyncFormat.Bytes(Math.Max(target.FreeBytes, 0)));
            plan.Blockers.Add(new SyncIssue(message));
        }

        if (!target.OnWorkVolume && facts.SourceSizeBytes > input.FreeBytes)
        {
            var message = string.Format(Localizer.Localized("Sync_dump_space_local"), SyncFormat.Bytes(facts.SourceSizeBytes), SyncFormat.Bytes(Math.Max(input.FreeBytes, 0)));
            plan.Blockers.Add(new SyncIssue(message));
        }

        // Side lines name the file as the target and the source with its version text.
        var targetSide = string.Format(Localizer.Localized("Sync_line_target_new_file"), path);
        var sourceSide = string.Format(Localizer.Localized("Sync_line_source"), input.SourceName, input.SourceDatabase, facts.Source.VersionText);
        plan.Sides = [sourceSide, targetSide];
        plan.Summary = plan.Sides.Concat(plan.HostNotes).Concat(plan.Steps.Select(step => step.Title)).Concat(DumpOptionLines(plan)).ToList();
        return plan;
    }

    /// <summary>The source dump step for a spec, run on the source host when the spec names a host tool, followed then by the download that brings the dump home.</summary>
    private static void AddDumpSteps(SyncPlanInput input, SyncToolSpec spec, string binary, SyncPlan plan)
    {
        // The host branch needs both a host tool and a host name, and then always adds the
        // download after the dump.
        if (spec.Host is { } host && input.SourceHost?.Host is { } hostName)
        {
            var title = string.Format(Localizer.Localized("Sync_step_dump_on_host"), input.SourceDatabase, host.Label, hostName);
            plan.Steps.Add(new SyncStep(SyncStepKind.Dump, SyncSide.Source, title, spec));
            plan.Steps.Add(new SyncStep(SyncStepKind.Download, SyncSide.Source, string.Format(Localizer.Localized("Sync_step_transfer_from"), hostName)));
        }
        else
        {
            var title = string.Format(Localizer.Localized("Sync_step_dump"), input.SourceDatabase, ToolLabel(binary, spec.Tool), Place(input.SourceOverSSH));
            plan.Steps.Add(new SyncStep(SyncStepKind.Dump, SyncSide.Source, title, spec));
        }
    }

    /// <summary>The chosen path as the plan shows it.</summary>
    private static string DisplayPath(string path) => path;

    /// <summary>The two side lines of a restore from a file: what the file holds, and the target database with its version.</summary>
    private static List<string> FileSideLines(SyncPlanInput input, SyncDumpFileFacts file)
    {
        // A PostgreSQL archive names its server version when known. A SQL dump with a known engine
        // names engine and version, trimmed of outer spaces in case the version text is empty.
        var kind = file.Format.Kind switch
        {
            SyncDumpFormat.FormatKind.PostgreSQLArchive => file.ServerVersionText.Length == 0
                ? Localizer.Localized("Sync_kind_pg_archive")
                : string.Format(Localizer.Localized("Sync_kind_pg_archive_of"), file.ServerVersionText),
            SyncDumpFormat.FormatKind.PostgreSQLText => Localizer.Localized("Sync_kind_pg_text"),
            SyncDumpFormat.FormatKind.SqlText when file.Engine is { } engine => TrimSpaces(string.Format(Localizer.Localized("Sync_kind_sql_dump_of"), engine.RawValue(), file.ServerVersionText)),
            SyncDumpFormat.FormatKind.SqlText => Localizer.Localized("Sync_kind_sql_file"),
            _ => Localizer.Localized("Sync_kind_not_dump"),
        };
        // Gzip is appended to any kind, including the not-a-dump text.
        if (file.IsGzip)
            kind = kind + ", " + Localizer.Localized("Sync_kind_gzip");

        return [
            string.Format(Localizer.Localized("Sync_line_source_file"), input.SourceName, input.SourceDatabase, kind),
            string.Format(Localizer.Localized("Sync_line_target"), input.TargetName, input.TargetDatabase, input.Facts.Target.VersionText),
        ];
    }

    /// <summary>Blocks on each dependent the scope leaves out, and for a partial scope offers the tables and views among them that exist in the source.</summary>
    private static void AddDependents(SyncPlanInput input, SyncPlan plan)
    {
        // Every dependent blocks, whatever the scope and whether or not it exists in the source.
        var facts = input.Facts;
        foreach (var dependent in facts.Dependents)
        {
            var message = string.Format(Localizer.Localized("Sync_dependent_line"), CapitalizedFirst(dependent.Kind), dependent.Object.ToString(), dependent.DependsOn.ToString());
            plan.Blockers.Add(new SyncIssue(message));
        }

        if (input.Scope.IsWholeDatabase)
            return;

        var tables = input.Scope.Tables;
        var views = input.Scope.Views;
        var addedTables = new List<SyncObjectName>();
        var addedViews = new List<SyncObjectName>();
        // Only dependents in the source are offered. Tables and views or materialized views go to
        // separate lists, skipping ones already in scope or already added; other kinds are blocked
        // but not offered.
        foreach (var dependent in facts.Dependents)
        {
            if (!dependent.ExistsInSource)
                continue;

            if (dependent.Kind == "table")
            {
                if (!tables.Contains(dependent.Object) && !addedTables.Contains(dependent.Object))
                    addedTables.Add(dependent.Object);
            }
            else if (dependent.Kind is "view" or "materialized view")
            {
                if (!views.Contains(dependent.Object) && !addedViews.Contains(dependent.Object))
                    addedViews.Add(dependent.Object);
            }
        }

        if (addedTables.Count == 0 && addedViews.Count == 0)
            return;

        addedTables.Sort();
        addedViews.Sort();
        // Set only when something is offered; both lists are sorted.
        plan.DependentsToAdd = (addedTables, addedViews);
    }

    /// <summary>
    /// The two side lines for a copy: source and target, each with its name, database and version
    /// text.
    /// </summary>
    private static List<string> SideLines(SyncPlanInput input) =>
    [
        string.Format(Localizer.Localized("Sync_line_source"), input.SourceName, input.SourceDatabase, input.Facts.Source.VersionText),
        string.Format(Localizer.Localized("Sync_line_target"), input.TargetName, input.TargetDatabase, input.Facts.Target.VersionText),
    ];

    /// <summary>
    /// The place label for a step: the tunnel text over SSH, the local text otherwise.
    /// </summary>
    private static string Place(bool overSSH) => overSSH ? Localizer.Localized("Sync_place_tunnel") : Localizer.Localized("Sync_place_local");

    /// <summary>
    /// Combines a binary with the tag's version: pg_dump and pg_16.1 give pg_dump 16.1.
    /// </summary>
    private static string ToolLabel(string binary, string tool) => $"{binary} {ToolVersion(tool)}";

    private static string ToolVersion(string tool)
    {
        // Text after the first underscore, so pg_16.1 gives 16.1; a tag without an underscore is
        // returned whole.
        var index = tool.IndexOf('_');
        return index >= 0 ? tool.Substring(index + 1) : tool;
    }

    /// <summary>
    /// Leading digits of the version: 16.1 gives 16 and 5.7 gives 5. No digits, or digits int
    /// cannot parse, give 0.
    /// </summary>
    private static int ToolMajor(string tool) => SwiftInt(new string(ToolVersion(tool).TakeWhile(char.IsNumber).ToArray())) ?? 0;

    /// <summary>The text with its first text element in upper case.</summary>
    private static string CapitalizedFirst(string text)
    {
        if (text.Length == 0)
            return text;

        // Takes a whole text element, so a letter with combining marks is upper-cased as a unit;
        // materialized view becomes Materialized view.
        var first = StringInfo.GetNextTextElement(text);
        return first.ToUpperInvariant() + text.Substring(first.Length);
    }

    private static List<T> Unique<T>(IEnumerable<T> items)
    {
        // HashSet.Add returns false for repeats, so first occurrences are kept in order.
        var seen = new HashSet<T>();
        return items.Where(item => seen.Add(item)).ToList();
    }

    private static string NameList(List<string> names)
    {
        // Up to five names are simply joined. Seven names show the first five followed by the
        // localized and-2-more text.
        if (names.Count <= 5)
            return string.Join(", ", names);

        var more = string.Format(Localizer.Localized("Sync_and_n_more"), names.Count - 5);
        return $"{string.Join(", ", names.Take(5))} {more}";
    }

    /// <summary>The number the text spells in decimal digits with an optional leading sign, null otherwise.</summary>
    private static int? SwiftInt(string text) => int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>The text without its outer space separators and horizontal tabs, inner characters untouched.</summary>
    private static string TrimSpaces(string text)
    {
        // Trims from both ends toward the middle; an all-space text ends with start equal to end
        // and gives an empty string.
        int start = 0, end = text.Length;
        while (start < end && IsSpace(text[start]))
            start++;

        while (end > start && IsSpace(text[end - 1]))
            end--;

        return text.Substring(start, end - start);
    }

    /// <summary>
    /// Tab or a Unicode space separator counts as space. Line breaks are not space separators, so
    /// they stay.
    /// </summary>
    private static bool IsSpace(char character) => character == '\t' || CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.SpaceSeparator;
}
