/*
 * Turns the window's choices into a sync request, plans it, confirms it with the user and starts
 * the run. MakeRequest picks one of four routes: dump files from a source folder, database dumps
 * into a target folder, one explicit pair into the chosen target database, or several sources into
 * target databases of the same name. On that last route, MakeSameNameRequest and SameNameRequest
 * resolve names that already exist. Plan hands the request to the runner, and ShowPlan either runs
 * directly, asks first, or ticks missing dependents and plans again. The static Issues helpers
 * build the sections that the plan alerts show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Sync
{
    public partial class SyncWindow
    {
        /// <summary>
        /// Only from Idle. A dropped target is reconnected first, listing only and locked, and then
        /// the method runs again; a failed reconnect never calls back, so this cannot loop.
        /// </summary>
        void CreateTargetDatabase(object sender, RoutedEventArgs e)
        {
            if (state != SyncWindowState.Idle)
            {
                return;
            }
            if (targetPicker.IsDropped)
            {
                ReconnectDroppedConnections(new[] { SyncSide.Target }, true, true,
                    () => CreateTargetDatabase(sender, e));
                return;
            }
            var model = targetPicker.Model;
            if (model is null || targetPicker.ListingConnection is not { } listing)
            {
                ShowMessage(Localizer.Localized("Sync_choose_target_connection_first"), "");
                return;
            }
            // The connection's safe-mode password is asked before the name dialog opens; a refused
            // check ends here.
            if (!SafeMode.Validate(string.Format(Localizer.Localized("Please_enter_database_password"), model.Name), Localizer.Localized("Ok"), model, this))
            {
                return;
            }
            AskNewDatabase(listing);
        }

        void MakeRequest(Action<SyncRequest> proceed)
        {
            // Checks run in this order, and the first failing one shows its message and returns
            // without calling proceed: folders on both sides, the source connection, ticked
            // sources, each source's scope, then the target.
            if (sourceTree.Folder is not null && targetTree.Folder is not null)
            {
                ShowMessage(Localizer.Localized("Sync_choose_connection_one_side"), Localizer.Localized("Sync_folder_both_sides_text"));
                return;
            }
            if (sourceTree.Folder is { } folder)
            {
                MakeFileRequest(folder, proceed);
                return;
            }
            if (SourceSide() is not { Connection: { } source, Engine: var engine })
            {
                return;
            }
            var chosen = sourceTree.Chosen;
            if (chosen.Count == 0)
            {
                ShowMessage(Localizer.Localized("Sync_tick_source"), Localizer.Localized("Sync_tick_source_text"));
                return;
            }
            var sources = new List<SyncSource>();
            foreach (var database in chosen)
            {
                // A single source without a usable scope aborts the whole request, not just that
                // source.
                if (ScopeOf(database) is not { } scope)
                {
                    return;
                }
                sources.Add(new SyncSource(SourceChoice(database, source, engine), scope, database.Name));
            }

            // A folder target: one dump file per database.
            if (targetTree.Folder is { } targetFolder)
            {
                MakeDumpRequest(sources, engine, targetFolder, proceed);
                return;
            }

            if (TargetSide() is not { Connection: { } model, Engine: var targetEngine })
            {
                return;
            }

            // Here exactly one source is ticked and a target database is chosen, so only
            // sources[0] is paired and the request is marked explicit.
            if (!SyncsIntoSameNames && sources.Count > 0)
            {
                if (TargetChoice(model, targetEngine) is not { } one)
                {
                    return;
                }
                proceed(new SyncRequest(new[] { new SyncPair(sources[0].Choice, one, sources[0].Scope) }, true));
                return;
            }

            MakeSameNameRequest(sources, model, targetEngine, proceed);
        }

        // Dump files from a source folder restored into the target connection.
        void MakeFileRequest(string folder, Action<SyncRequest> proceed)
        {
            var chosen = sourceTree.Chosen;
            if (chosen.Count == 0)
            {
                ShowMessage(Localizer.Localized("Sync_tick_files"), Localizer.Localized("Sync_tick_files_text"));
                return;
            }
            if (TargetSide() is not { Connection: { } model, Engine: var engine })
            {
                return;
            }
            var sources = new List<SyncSource>();
            foreach (var database in chosen)
            {
                // Ticked rows without a file are left out, so sources can be shorter than the
                // ticked list; the target name is derived from the file name by
                // SyncDumpFile.DatabaseName.
                if (database.File is not { } file)
                {
                    continue;
                }
                var choice = new SyncSideChoice { Database = database.Name, File = file.Path };
                sources.Add(new SyncSource(choice, SyncScope.WholeDatabase, SyncDumpFile.DatabaseName(database.Name)));
            }

            // Outside same-name mode only the first file goes into the chosen target database, as
            // an explicit request like a single database pair.
            if (!SyncsIntoSameNames && sources.Count > 0)
            {
                var choice = TargetChoice(model, engine);
                if (choice is null)
                {
                    return;
                }
                proceed(new SyncRequest(new[] { new SyncPair(sources[0].Choice, choice, sources[0].Scope) }, true));
                return;
            }
            // A dump file named like a system database would restore into it.
            foreach (var source in sources)
            {
                // The hidden names are sorted ordinally, so on a case-insensitive engine the same
                // existing system name is reported every time.
                var existing = Matching(source.Name, SyncHiddenDatabases.Names.OrderBy(name => name, StringComparer.Ordinal), engine);
                if (existing is not null)
                {
                    ShowMessage(string.Format(Localizer.Localized("Sync_would_go_into_system_database"), source.Choice.Database, existing), Localizer.Localized("Sync_no_restore_into_system_databases"));
                    return;
                }
            }

            MakeSameNameRequest(sources, model, engine, proceed);
        }

        // Sources go into target databases of the same name; names that already exist ask
        // whether to skip, override or keep both.
        void MakeSameNameRequest(List<SyncSource> sources, Connection model, SyncEngine engine, Action<SyncRequest> proceed)
        {
            var seen = new List<(string Name, string Database)>();
            foreach (var source in sources)
            {
                // Two sources that the engine would put into one target name stop the request. On
                // MySQL-family engines shop and Shop collide, and the detail text says whether the
                // names are equal or differ only in case.
                var one = seen.FirstOrDefault(item => Matching(source.Name, new[] { item.Name }, engine) != null);
                if (one.Name != null)
                {
                    var detail = one.Name == source.Name
                        ? string.Format(Localizer.Localized("Sync_both_go_into_database"), source.Name)
                        : string.Format(Localizer.Localized("Sync_names_differ_only_in_case"), model.Name);
                    ShowMessage(string.Format(Localizer.Localized("Sync_would_go_into_one_database"), one.Database, source.Choice.Database), detail);
                    return;
                }
                seen.Add((source.Name, source.Choice.Database));
            }
            // names is null when there is no listing connection or when the target tree has not
            // finished listing.
            var listing = targetPicker.ListingConnection;
            var names = listing != null ? TargetDatabaseNames() : null;
            if (names == null)
            {
                // The target is still being listed: start once it is.
                if (targetPicker.IsListing || targetPicker.ListingConnection != null)
                {
                    // The target picker's Listed callback, wired in the constructor, calls
                    // StartSync again once listing ends.
                    startsWhenTargetListed = true;
                    return;
                }
                ShowMessage(string.Format(Localizer.Localized("Sync_isnt_connected"), model.Name), Localizer.Localized("Sync_choose_it_again"));
                return;
            }
            // Each duplicate records the source database and the existing target spelling for the
            // alert.
            var duplicates = new List<(string Source, string Name)>();
            foreach (var source in sources)
            {
                if (Matching(source.Name, names, engine) is { } existing)
                {
                    duplicates.Add((source.Choice.Database, existing));
                }
            }
            // With no duplicates the choice passed has no effect, since SameNameRequest reads it
            // only for names that already exist.
            if (duplicates.Count == 0)
            {
                proceed(SameNameRequest(sources, model, engine, listing, names, SyncDuplicateChoice.Override));
                return;
            }
            var firstDuplicate = duplicates[0].Source;
            // The keep-both name the first duplicate would get is computed up front so the alert
            // can show it as an example.
            var example = SameNameRequest(sources, model, engine, listing, names, SyncDuplicateChoice.KeepBoth)
                .Pairs.FirstOrDefault(pair => pair.Source.Database == firstDuplicate)?.Target.Database ?? "";
            if (AskAboutDuplicates(duplicates, model.Name, example) is not { } answer)
            {
                return;
            }
            // Skip may leave no pairs at all, which ends with a message instead of an empty run.
            var resulted = SameNameRequest(sources, model, engine, listing, names, answer);
            if (resulted.Pairs.Count == 0)
            {
                ShowMessage(Localizer.Localized("Sync_nothing_left"), string.Format(Localizer.Localized("Sync_every_database_exists"), model.Name));
                return;
            }
            proceed(resulted);
        }

        static SyncRequest SameNameRequest(List<SyncSource> sources, Connection model, SyncEngine engine, SyncDatabase listing, List<string> names, SyncDuplicateChoice duplicates)
        {
            // used starts as a copy, so adding keep-both names leaves names untouched, and
            // Matching keeps comparing each source against the target's real list.
            var used = new List<string>(names);
            // New names of this pass are taken too, so keep-both names never collide with them.
            used.AddRange(sources.Where(source => Matching(source.Name, names, engine) is null).Select(source => source.Name));
            var pairs = new List<SyncPair>();
            foreach (var source in sources)
            {
                var name = source.Name;
                var isNew = true;
                // Example: listed names [shop] and sources [shop, shop_2]. shop_2 is new and
                // already in used, so keep-both for shop passes over shop_2 and gives shop_3.
                if (Matching(name, names, engine) is { } occupied)
                {
                    switch (duplicates)
                    {
                        case SyncDuplicateChoice.Skip:
                            continue;
                        case SyncDuplicateChoice.Override:
                            // Override writes into the existing database under its listed spelling
                            // and marks it not new, so no creating connection is attached.
                            name = occupied;
                            isNew = false;
                            break;
                        case SyncDuplicateChoice.KeepBoth:
                            name = KeepBothName(name, used, engine);
                            used.Add(name);
                            break;
                    }
                }
                // Only new databases carry the listing connection, and same-name requests are
                // never explicit.
                var choice = new SyncTargetChoice { Model = model, Engine = engine, Database = name,
                    IsNew = isNew, Connection = isNew ? listing : null };
                pairs.Add(new SyncPair(source.Choice, choice, source.Scope));
            }
            return new SyncRequest(pairs, false);
        }

        void MakeDumpRequest(List<SyncSource> sources, SyncEngine engine, string folder, Action<SyncRequest> proceed)
        {
            // Files and preview are reloaded first so dump names are checked against what the
            // folder holds now.
            targetTree.ReloadFiles();
            ReloadPreview();
            // Names are computed for every ticked source, the same list SameNameMapping uses, and
            // each file is placed in the folder under its resolved name.
            var names = DumpFileNames(sourceTree.Chosen.Select(database => database.Name).ToList(), engine);
            var pairs = new List<SyncPair>();
            foreach (var source in sources)
            {
                if (!names.TryGetValue(source.Name, out var name))
                {
                    continue;
                }
                var choice = new SyncTargetChoice { Database = name, IsNew = true,
                    File = Path.Combine(folder, name) };
                pairs.Add(new SyncPair(source.Choice, choice, source.Scope));
            }
            proceed(new SyncRequest(pairs, false));
        }

        SyncDuplicateChoice? AskAboutDuplicates(List<(string Source, string Name)> duplicates, string place, string example)
        {
            // Connection popups are closed so they do not stay over the alert.
            SourceConnectionsPopup.IsOpen = false;
            TargetConnectionsPopup.IsOpen = false;
            var title = duplicates.Count == 1
                ? string.Format(Localizer.Localized("Sync_already_exists_on"), duplicates[0].Name, place)
                : string.Format(Localizer.Localized("Sync_databases_already_exist_on"), duplicates.Count, place);
            var explanation = string.Format(Localizer.Localized("Sync_duplicates_explanation"), place, example);
            var text = duplicates.Count == 1
                ? explanation
                : NameList(duplicates.Select(item => item.Name).ToList()) + "\n\n" + explanation;
            var buttons = new[]
            {
                Localizer.Localized("Sync_skip_duplicates"), Localizer.Localized("Sync_override"),
                Localizer.Localized("Sync_keep_both"), Localizer.Localized("Cancel")
            };
            // Button 0 skips, 1 overrides and 2 keeps both; Cancel or any other result returns
            // null and the caller stops.
            return new SyncAlertWindow(this, title, text, buttons).Ask() switch
            {
                0 => SyncDuplicateChoice.Skip,
                1 => SyncDuplicateChoice.Override,
                2 => SyncDuplicateChoice.KeepBoth,
                _ => default(SyncDuplicateChoice?)
            };
        }

        // At most ten names, then "and n more".
        static string NameList(List<string> names) =>
            names.Count <= 10 ? string.Join(", ", names)
                : string.Join(", ", names.Take(10)) + " " + string.Format(Localizer.Localized("Sync_and_n_more"), names.Count - 10);

        (Connection Connection, SyncEngine Engine)? SourceSide()
        {
            // Shows a message and returns null when no source connection is picked or when its
            // engine cannot be synced; TargetSide does the same for the target.
            var model = sourcePicker.Model;
            if (model == null)
            {
                ShowMessage(Localizer.Localized("Sync_choose_source_connection"), "");
                return null;
            }
            if (sourcePicker.Engine is not { } engine)
            {
                ShowMessage(string.Format(Localizer.Localized("Sync_cant_be_synced"), model.Name), Localizer.Localized("Sync_works_with_engines"));
                return null;
            }
            return (model, engine);
        }

        (Connection Connection, SyncEngine Engine)? TargetSide()
        {
            var model = targetPicker.Model;
            if (model == null)
            {
                ShowMessage(Localizer.Localized("Sync_choose_target_connection"), "");
                return null;
            }
            if (targetPicker.Engine is not { } engine)
            {
                ShowMessage(string.Format(Localizer.Localized("Sync_cant_be_synced"), model.Name), Localizer.Localized("Sync_works_with_engines"));
                return null;
            }
            return (model, engine);
        }

        SyncSideChoice SourceChoice(SyncDatabaseNode database, Connection model, SyncEngine engine)
        {
            // The connection comes from the source tree for that database, so each ticked database
            // carries its own.
            return new SyncSideChoice { Model = model, Engine = engine, Database = database.Name, Connection = sourceTree.ConnectionOf(database) };
        }

        SyncScope ScopeOf(SyncDatabaseNode database)
        {
            // Returns null after a message when the database has no tick choice or ticks no
            // tables. A partial choice becomes its tables sorted by name, plus its added views.
            var choice = sourceTree.ChoiceOf(database);
            if (choice == null)
            {
                ShowMessage(Localizer.Localized("Sync_tick_source"), Localizer.Localized("Sync_tick_source_text"));
                return null;
            }
            if (choice.IsWholeDatabase)
            {
                return SyncScope.WholeDatabase;
            }
            var tables = choice.Checked.OrderBy(name => name).ToList();
            if (tables.Count == 0)
            {
                ShowMessage(Localizer.Localized("Sync_no_tables_ticked"), Localizer.Localized("Sync_no_tables_ticked_text"));
                return null;
            }
            return SyncScope.Selected(tables, choice.AddedViews);
        }

        SyncTargetChoice TargetChoice(Connection model, SyncEngine engine)
        {
            // Needs a chosen target database; the connection is the target tree's current one.
            var database = targetTree.ChosenDatabase;
            if (database == null)
            {
                ShowMessage(Localizer.Localized("Sync_choose_target_database"), Localizer.Localized("Sync_select_in_to_list"));
                return null;
            }
            return new SyncTargetChoice { Model = model, Engine = engine, Database = database.Name, Connection = targetTree.Connection };
        }

        // The request again with each connection source's current ticks.
        SyncRequest Refreshed(SyncRequest request)
        {
            // Pairs without a source model or engine, such as dump files, are kept unchanged. The
            // rest are rebuilt from current ticks, so dependents ticked by AddDependents reach the
            // new plan. A database no longer ticked, or a scope that fails, returns null.
            var pairs = new List<SyncPair>();
            foreach (var pair in request.Pairs)
            {
                if (pair.Source.Model is not { } model || pair.Source.Engine is not { } engine)
                {
                    pairs.Add(pair);
                    continue;
                }
                if (sourceTree.ChosenDatabase(pair.Source.Database) is not { } database)
                {
                    ShowMessage(string.Format(Localizer.Localized("Sync_isnt_ticked_any_more"), pair.Source.Label), "");
                    return null;
                }
                if (ScopeOf(database) is not { } scope)
                {
                    return null;
                }
                pairs.Add(new SyncPair(SourceChoice(database, model, engine), pair.Target, scope));
            }
            return new SyncRequest(pairs, request.IsExplicit);
        }

        void Plan(SyncRequest request)
        {
            // A null plan ends the log sheet as failed and drops lost connections on both sides.
            SetState(SyncWindowState.Planning);
            runner.Plan(request, planned =>
            {
                if (planned == null)
                {
                    FinishLogSheet(LogCheckpointOutcome.Failed);
                    SyncDidFail();
                    return;
                }
                DidPlan(planned, request);
            });
        }

        void DidPlan(List<SyncPlannedPair> planned, SyncRequest request)
        {
            // The checkpoints switch from the request's stages to those of the first planned pair.
            var first = planned.FirstOrDefault();
            if (first != null)
            {
                ShowCheckpoints(SyncStages.Of(first.Pair, first.Plan), first.Pair, null);
            }
            // Facts are kept only for an explicit request; ReloadPreview reads their dependents to
            // mark objects that block.
            if (request.IsExplicit)
            {
                lastFacts = planned.FirstOrDefault()?.Facts;
            }
            ReloadPreview();
            SetState(SyncWindowState.Confirming);
            ShowPlan(planned, request);
        }

        // Runs a plan without blockers or issues directly; otherwise asks first.
        void ShowPlan(List<SyncPlannedPair> planned, SyncRequest request)
        {
            // A closed log sheet or an empty plan ends here without running anything.
            if (logSheet == null || planned.Count == 0)
            {
                SetState(SyncWindowState.Idle);
                return;
            }
            var first = planned[0];
            var blocked = planned.Where(item => item.Plan.Blockers.Count > 0).ToList();
            var addsDependents = planned.Any(item => item.Plan.DependentsToAdd.HasValue);
            var hasIssues = planned.Any(item => Issues(item.Plan).Count > 0);
            // Without blockers or issues the run starts without asking.
            if (blocked.Count == 0 && !hasIssues)
            {
                LogNotes(planned);
                Run(planned);
                return;
            }
            // One pair gets its own sections; several pairs get a header per pair that has issues.
            var sections = planned.Count == 1 ? IssuesSections(first.Plan) : IssuesSections(planned);
            string title;
            string text;
            List<string> buttons;
            if (blocked.Count == 0)
            {
                if (planned.Count == 1)
                {
                    title = string.Format(Localizer.Localized("Sync_sync_into_question"), first.Pair.Source.Label, first.Pair.Target.Label);
                }
                else if (first.Pair.RestoresFile)
                {
                    title = string.Format(Localizer.Localized("Sync_sync_files_into_question"), planned.Count, first.Pair.Target.PlaceName);
                }
                else
                {
                    title = string.Format(Localizer.Localized("Sync_sync_databases_into_question"), planned.Count, first.Pair.Target.PlaceName);
                }
                text = Localizer.Localized("Sync_nothing_written_yet");
                buttons = new List<string> { Localizer.Localized("Sync_sync"), Localizer.Localized("Cancel") };
            }
            else
            {
                title = Localizer.Localized("Sync_cant_run");
                // Adding dependents is offered only when some plan names them; otherwise the only
                // button closes.
                if (addsDependents)
                {
                    text = Localizer.Localized("Sync_add_dependents_text");
                    buttons = new List<string> { Localizer.Localized("Sync_add_dependents"), Localizer.Localized("Sync_close") };
                }
                else
                {
                    text = Localizer.Localized("Sync_fix_blockers_text");
                    buttons = new List<string> { Localizer.Localized("Sync_close") };
                }
                if (planned.Count > 1)
                {
                    text = string.Format(Localizer.Localized("Sync_blocked_in"), string.Join(", ", blocked.Select(item => item.Pair.Header))) + " " + text;
                }
            }
            var answer = new SyncAlertWindow(logSheet, title, text, buttons, sections).Ask();
            // When a plan is blocked, button 0 means add dependents only if that was offered,
            // since otherwise button 0 is Close.
            if (blocked.Count > 0)
            {
                if (answer != 0 || !addsDependents)
                {
                    CloseLogSheet();
                    SetState(SyncWindowState.Idle);
                    return;
                }
                // When no tick changed, planning again would see the same request, so the sheet
                // ends as failed instead.
                if (!AddDependents(planned))
                {
                    AppendLog(Localizer.Localized("Sync_add_dependents_nothing_new"));
                    FinishLogSheet(LogCheckpointOutcome.Failed);
                    return;
                }
                if (Refreshed(request) is not { } refreshed)
                {
                    FinishLogSheet(LogCheckpointOutcome.Failed);
                    return;
                }
                // The refreshed request is planned from the start, which sets Planning again and
                // shows the new result.
                Plan(refreshed);
                return;
            }
            // Button 0 is Sync; anything else closes the sheet and unlocks the window.
            if (answer != 0)
            {
                CloseLogSheet();
                SetState(SyncWindowState.Idle);
                return;
            }
            LogNotes(planned);
            Run(planned);
        }

        // Each warning and host note once in the log.
        void LogNotes(List<SyncPlannedPair> planned)
        {
            var logged = new List<string>();
            // Issues already holds the weighted warnings and Warnings adds them again, so the
            // logged list keeps each message to one line. Host notes are checked against the same
            // list.
            foreach (var message in planned.SelectMany(item => Issues(item.Plan).Concat(item.Plan.Warnings)).Select(issue => issue.Message))
            {
                if (!logged.Contains(message))
                {
                    logged.Add(message);
                    AppendLog(string.Format(Localizer.Localized("Sync_warning_line"), message));
                }
            }
            foreach (var note in planned.SelectMany(item => item.Plan.HostNotes))
            {
                if (!logged.Contains(note))
                {
                    logged.Add(note);
                    AppendLog(note);
                }
            }
        }

        // Ticks the tables and views the plans need; false when nothing new was ticked.
        bool AddDependents(List<SyncPlannedPair> planned)
        {
            // Item1 holds tables to tick and Item2 views to add, both for that pair's source
            // database; either call returning true counts as something new.
            var added = false;
            foreach (var item in planned)
            {
                if (item.Plan.DependentsToAdd is { } dependents)
                {
                    var database = item.Pair.Source.Database;
                    if (sourceTree.Check(dependents.Item1, database))
                    {
                        added = true;
                    }
                    if (sourceTree.AddViews(dependents.Item2, database))
                    {
                        added = true;
                    }
                }
            }
            // The preview is refreshed whether or not anything was added.
            ReloadPreview();
            return added;
        }

        // The source and target connections under safe mode; a connection on both sides counts once, as target.
        static (Connection Reads, Connection Writes) SafeModeSides(SyncRequest request)
        {
            // Only the first pair is read.
            var pair = request.Pairs.FirstOrDefault();
            if (pair == null)
            {
                return (null, null);
            }
            var source = pair.Source.Model;
            // A SafeMode above zero marks a guarded connection.
            var reads = source != null && source.SafeMode > 0 ? source : null;
            var target = pair.Target.Model;
            var writes = target != null && target.SafeMode > 0 ? target : null;
            // The same key on both sides is reported once, as the writing side.
            if (reads != null && writes != null && reads.Key == writes.Key)
            {
                return (null, writes);
            }
            return (reads, writes);
        }

        void ConfirmSafeMode(SyncRequest request, Action proceed)
        {
            var (reads, writes) = SafeModeSides(request);
            // With no guarded side this proceeds at once; otherwise one confirm window covers both
            // sides.
            var guarded = new[] { reads, writes }.Where(model => model != null).ToList();
            if (guarded.Count == 0)
            {
                proceed();
                return;
            }
            string caption;
            if (reads != null && writes != null)
            {
                caption = string.Format(Localizer.Localized("Sync_safe_mode_both"), reads.Name, writes.Name);
            }
            else if (reads != null)
            {
                caption = string.Format(Localizer.Localized("Sync_safe_mode_reads"), reads.Name);
            }
            else
            {
                caption = string.Format(Localizer.Localized("Sync_safe_mode_writes"), guarded[0].Name);
            }
            // A SafeMode of 2 or more requires the database password. The window is set up for the
            // first such connection, else for the first guarded one.
            var withPassword = guarded.Where(model => model.SafeMode >= 2).ToList();
            var confirm = new SafeModeConfirmWindow(withPassword.FirstOrDefault() ?? guarded[0], "") { Owner = this };
            confirm.CaptionLabel.Text = caption;
            confirm.CaptionLabel.Visibility = Visibility.Visible;
            confirm.QueryDescription.Height = GridLength.Auto;
            confirm.CaptionLabel.TextWrapping = TextWrapping.Wrap;
            confirm.CaptionLabel.HorizontalAlignment = HorizontalAlignment.Stretch;
            confirm.CaptionLabel.Height = double.NaN;
            confirm.CaptionLabel.Margin = new Thickness(16, 0, 16, 10);
            if (withPassword.Count > 0)
            {
                confirm.PasswordRequiredLabel.Text = Localizer.Localized("Enter_database_password_to_confirm_this_action");
            }
            confirm.ConfirmButton.Content = Localizer.Localized("Ok");
            confirm.Height = double.NaN;
            confirm.SizeToContent = SizeToContent.Height;
            // A cancelled confirm returns without calling proceed.
            if (!confirm.ShowValidation())
            {
                return;
            }
            if (withPassword.Count == 0)
            {
                proceed();
                return;
            }
            var password = confirm.DatabasePasswordBox.Password;
            // The typed password must match at least one password connection, and each one it did
            // not match is asked for its own password next. Example: reads needs password A and
            // writes needs B; typing A leaves writes, which gets its own prompt.
            var others = withPassword.Where(model => model.DatabasePassword != password).ToList();
            if (others.Count == withPassword.Count)
            {
                Alert.ShowInMain(Localizer.Localized("Incorrect_password"), Localizer.Localized("Error"),
                    new AlertOption(this, null, MessageBoxButton.OK, null, 0, null, 0, null, 0, null, null, true, false, 500, false));
                return;
            }
            // The other connection has its own password.
            foreach (var model in others)
            {
                if (!SafeMode.Validate(string.Format(Localizer.Localized("Sync_confirm_for"), model.Name), Localizer.Localized("Ok"), model, this))
                {
                    return;
                }
            }
            proceed();
        }

        internal static List<SyncIssue> Issues(SyncPlan plan)
        {
            // Target-only objects count as losses. Warnings of the default weight are left out, so
            // they are only logged.
            return plan.TargetOnly.Select(line => new SyncIssue(line, SyncIssue.IssueWeight.Loss))
                .Concat(plan.Warnings.Where(issue => issue.Weight != default(SyncIssue.IssueWeight)))
                .ToList();
        }

        internal static List<SyncAlertWindow.Section> IssuesSections(SyncPlan plan)
        {
            var issues = Issues(plan);
            // Lines keeps the messages of one weight.
            List<string> Lines(SyncIssue.IssueWeight weight) =>
                issues.Where(issue => issue.Weight == weight).Select(issue => issue.Message).ToList();
            // Sections are ordered blockers, losses, sessions, then check-first; Sections drops
            // empty ones.
            return Sections(new[]
            {
                (Localizer.Localized("Sync_section_blockers"), plan.Blockers.Select(issue => issue.Message).ToList()),
                (Localizer.Localized("Sync_section_target_loses"), Lines(SyncIssue.IssueWeight.Loss)),
                (Localizer.Localized("Sync_section_sessions"), Lines(SyncIssue.IssueWeight.Conflict)),
                (Localizer.Localized("Sync_section_check_first"), Lines(SyncIssue.IssueWeight.Caution))
            });
        }

        internal static List<SyncAlertWindow.Section> IssuesSections(List<SyncPlannedPair> planned)
        {
            var sections = new List<SyncAlertWindow.Section>();
            foreach (var item in planned)
            {
                // Pairs without any section are skipped. Others get a header row, marked blocked
                // when the plan has blockers, ahead of their own sections.
                var own = IssuesSections(item.Plan);
                if (own.Count == 0)
                {
                    continue;
                }
                var header = item.Pair.Header;
                if (item.Plan.Blockers.Count > 0)
                {
                    header = header + " - " + Localizer.Localized("Sync_blocked_word");
                }
                sections.Add(new SyncAlertWindow.Section(header, Array.Empty<string>(), true));
                sections.AddRange(own);
            }
            return sections;
        }

        static List<SyncAlertWindow.Section> Sections(IEnumerable<(string Title, List<string> Lines)> sections)
        {
            // Sections without lines are dropped.
            return sections.Where(section => section.Lines.Count > 0)
                .Select(section => new SyncAlertWindow.Section(section.Title, section.Lines, false))
                .ToList();
        }
    }
}
