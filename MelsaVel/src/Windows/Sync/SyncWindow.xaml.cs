/*
 * Holds the window's state and handles the choices around it: scheduling, dump file naming, folder
 * sides, connection popups and the target preview. MakeSchedule turns the same choices MakeRequest
 * uses into a BackupSchedule, and ScheduleFromChoices stores it after passcode, read-only and
 * license checks. DumpFileNames starts each dump file name from a rename in dumpFileRenames or
 * from the pattern name, and gives a keep-both name when that is taken; RenameDumpFile and the
 * preview both use it. ReloadPreview shows a same-name mapping or, for one chosen target database,
 * what each object will become. Matching and KeepBothName hold the engine naming rules used across
 * the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls.Primitives;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Sync
{
    public partial class SyncWindow
    {
        static readonly Size LogSheetSize = new Size(640, 420);
        const double MinimumSideWidth = 300;

        void ScheduleFromChoices()
        {
            // The buttons are disabled while a sync runs; a late menu/shortcut dispatch doesn't
            // reach the disabled control, so the command itself checks.
            if (state != SyncWindowState.Idle)
            {
                return;
            }
            // Scheduling is refused while the app's passcode lock is on.
            if (App.LocalPasscode.IsLocked)
            {
                ShowMessage(Localizer.Localized("Sync_melsavel_is_locked"), Localizer.Localized("Sync_unlock_then_schedule"));
                return;
            }
            var schedule = MakeSchedule();
            if (schedule is null)
            {
                return;
            }
            var store = BackupScheduleStore.Shared;
            // A read-only store, or one whose syncs are read-only, cannot take the schedule.
            if (store.IsReadOnly || (schedule.IsSync && store.SyncsAreReadOnly))
            {
                ShowMessage(Localizer.Localized("Sync_schedules_cant_be_changed_here"), Localizer.Localized("Sync_newer_melsavel_saved_them"));
                return;
            }
            if (LicensePolicy.IsDisabled(LicenseFeature.ScheduledBackup))
            {
                ShowMessage(Localizer.Localized("Sync_disabled_by_license_owner"), Localizer.Localized("Sync_contact_admin_to_unlock"));
                return;
            }
            // The first schedule is free; with one saved, adding another needs a license.
            if (store.Schedules.Count > 0 && !AppDelegate.License.IsLicensed())
            {
                ShowUpgradeAlert(this);
                return;
            }
            // The schedule is read back by id after adding; if it is missing, the store did not
            // keep it and the same message is shown.
            store.Add(schedule);
            if (store.Schedule(schedule.Id) is null)
            {
                ShowMessage(Localizer.Localized("Sync_schedules_cant_be_changed_here"), Localizer.Localized("Sync_newer_melsavel_saved_them"));
                return;
            }
            MainWindow.ShowWelcomeBackups(schedule.Id);
        }

        internal static void ShowUpgradeAlert(Window owner)
        {
            var chosen = new SyncAlertWindow(owner, Localizer.Localized("Schedule_free_trial_one_schedule"), Localizer.Localized("Schedule_free_trial_upgrade"),
                new[] { Localizer.Localized("Schedule_buy_now"), Localizer.Localized("Schedule_activate"), Localizer.Localized("Schedule_later") }).Ask();
            // Button 0 opens the pricing page, 1 the license preferences, and Later does nothing.
            if (chosen == 0)
            {
                AppDelegate.OpenURL("https://melsavel.com/pricing");
            }
            else if (chosen == 1)
            {
                AppDelegate.ShowPreferences(PreferencesWindow.PreferencesTab.License);
            }
        }

        BackupSchedule MakeSchedule()
        {
            // The same rejection as in MakeRequest: nothing is built when both sides are folders.
            if (sourceTree.Folder is not null && targetTree.Folder is not null)
            {
                ShowMessage(Localizer.Localized("Sync_choose_connection_one_side"), Localizer.Localized("Sync_folder_both_sides_text"));
                return null;
            }
            var schedule = new BackupSchedule();
            SyncEngine? targetEngine = null;
            // A folder target makes a backup-to-folder schedule. Otherwise the target is a
            // connection whose engine is kept for the name checks below.
            if (targetTree.Folder is { } folder)
            {
                schedule.FolderPath = folder;
            }
            else
            {
                if (TargetSide() is not { Connection: { } targetModel, Engine: var engine })
                {
                    return null;
                }
                targetEngine = engine;
                var sync = new SyncScheduleTarget(BackupScheduleStore.Reference(targetModel), null);
                // An explicit target database is stored only outside same-name mode; BacksUpFirst
                // copies the checkbox.
                if (!SyncsIntoSameNames && targetTree.ChosenDatabase is { } chosen)
                {
                    sync.Database = chosen.Name;
                }
                sync.BacksUpFirst = BackUpTargetCheckBox.IsChecked == true;
                schedule.Target = sync;
            }

            if (sourceTree.Folder is { } sourceFolder)
            {
                var files = sourceTree.Chosen.Where(node => node.File is not null).ToList();
                if (files.Count == 0)
                {
                    ShowMessage(Localizer.Localized("Sync_tick_files"), Localizer.Localized("Sync_tick_files_text"));
                    return null;
                }
                var dump = new List<SyncScheduleDumpFile>();
                // Files with the same pattern are stored once.
                foreach (var node in files)
                {
                    var entry = new SyncScheduleDumpFile(node.Name);
                    if (!dump.Any(item => item.Pattern == entry.Pattern))
                    {
                        dump.Add(entry);
                    }
                }

                schedule.SourceFolder = new SyncScheduleFolder(sourceFolder, dump);
            }
            else
            {
                if (SourceSide() is not { Connection: { } source })
                {
                    return null;
                }
                var chosen = sourceTree.Chosen;
                if (chosen.Count == 0)
                {
                    ShowMessage(Localizer.Localized("Sync_tick_source"), Localizer.Localized("Sync_tick_source_text"));
                    return null;
                }
                schedule.Connection = BackupScheduleStore.Reference(source);
                // Every ticked database is listed, while partial scopes and dump options are
                // stored per database name.
                schedule.Databases = chosen.Select(database => database.Name).ToList();
                foreach (var database in chosen)
                {
                    var scope = ScopeOf(database);
                    if (scope is null)
                    {
                        return null;
                    }
                    if (!scope.IsWholeDatabase)
                    {
                        // A backup schedule (no target connection) always takes whole databases.
                        if (schedule.Target is null)
                        {
                            ShowMessage(Localizer.Localized("Sync_backup_schedule_whole_databases"), Localizer.Localized("Sync_tick_databases_to_schedule"));
                            return null;
                        }
                        schedule.Scopes[database.Name] = new SyncScheduleScope(scope.Tables.ToList(), scope.Views.ToList());
                    }
                    if (schedule.Target is not null)
                    {
                        schedule.DumpOptions[database.Name] =
                            SyncDumpOptionsStore.OptionsFor(source, database.Name).Item1;
                    }
                }

                // A schedule without a target connection gets the default backup options for the
                // source's driver.
                if (schedule.Target is null)
                {
                    schedule.Options = BackupScheduleChecks.DefaultOptions(
                        BackupScheduleChecks.Driver(source));
                }
            }
            // With a connection target and no explicit database, each source goes into a database
            // of its own name, so the same system-database and collision checks as a manual sync
            // run here. A folder target has no engine and skips them.
            if (targetEngine is { } kind && schedule.Target?.Database is null)
            {
                var binder = schedule.SourceFolder is not null
                    ? schedule.SourceFolder.Files.Select(file => (Source: file.Pattern, Name: file.Database)).ToList()
                    : schedule.Databases.Select(name => (Source: name, Name: name)).ToList();
                var created = new List<(string Source, string Name)>();
                foreach (var bound in binder)
                {
                    var existing = Matching(bound.Name, SyncHiddenDatabases.Names.OrderBy(name => name, StringComparer.Ordinal), kind);
                    if (existing != null)
                    {
                        ShowMessage(string.Format(Localizer.Localized("Sync_would_go_into_system_database"), bound.Source, existing), Localizer.Localized("Sync_no_restore_into_system_databases"));
                        return null;
                    }
                    var one = created.FirstOrDefault(item => Matching(bound.Name, new[] { item.Name }, kind) != null);
                    if (one.Source != null)
                    {
                        ShowMessage(string.Format(Localizer.Localized("Sync_would_go_into_one_database"), one.Source, bound.Source),
                            string.Format(Localizer.Localized("Sync_both_go_into_database"), bound.Name));
                        return null;
                    }
                    created.Add(bound);
                }
            }
            // The schedule is named after its route, and occurrences before now are passed over.
            schedule.Name = schedule.RouteText;
            schedule.PassOverPastOccurrences(DateTime.Now);
            return schedule;
        }

        /// <summary>
        /// Runs plans and syncs; its callbacks are wired in SetUpRunner.
        /// </summary>
        readonly SyncRunner runner = new SyncRunner(false);
        readonly SyncConnectionPicker sourcePicker = new SyncConnectionPicker();
        readonly SyncConnectionPicker targetPicker = new SyncConnectionPicker();

        readonly SyncSourceTree sourceTree = new SyncSourceTree();
        readonly SyncTargetTree targetTree = new SyncTargetTree();
        // The target database of every pair in the current run, in run order.
        List<string> runTargets = new List<string>();

        readonly SyncConnectionList sourceConnections;
        readonly SyncConnectionList targetConnections;

        /// <summary>
        /// Set when a same-name sync must wait for the target listing. The target's Listed callback
        /// consumes it, and a new target or a failed reconnect clears it.
        /// </summary>
        bool startsWhenTargetListed;

        /// <summary>
        /// Every change goes through SetState so the controls follow it.
        /// </summary>
        SyncWindowState state = SyncWindowState.Idle;
        /// <summary>
        /// The facts of the last explicit plan. Cleared when either side changes or a run ends, and
        /// read by ReloadPreview to mark blocking dependents.
        /// </summary>
        SyncFacts lastFacts;

        /// <summary>
        /// Entry i is the stage of the logger's checkpoint i.
        /// </summary>
        List<SyncStage> checkpointStages = new List<SyncStage>();
        /// <summary>
        /// Set for each pair by PairStarted and read by StepStarted.
        /// </summary>
        bool listsBeforeUpload;
        /// <summary>
        /// Set when closing the window asked to stop the run; RunDidEnd then closes the window.
        /// </summary>
        bool closesWhenStopped;
        // The app is quitting: no notification, no closing prompt.
        bool stopsForQuit;
        /// <summary>
        /// Set by CloseWindow so that OnClosing does not ask again.
        /// </summary>
        bool closesNow;
        Popup dumpOptionsPopup;
        // The dot that opened the popup: clicking it again closes it, clicking another rebinds it.
        FrameworkElement dumpOptionsButton;
        /// <summary>
        /// The open log sheet, or null while none is shown.
        /// </summary>
        Window logSheet;
        /// <summary>
        /// Maps a source database name to a dump file name typed in Rename; cleared when the source
        /// changes or either side becomes a folder.
        /// </summary>
        readonly Dictionary<string, string> dumpFileRenames = new Dictionary<string, string>();
        readonly CommandLogController logger = new CommandLogController();
        /// <summary>
        /// The share of the sides' width given to the source side, from 0 to 1.
        /// </summary>
        double fromWidthShare = 0.5;

        void UpdateControls()
        {
            var idle = state == SyncWindowState.Idle;

            // Pickers, connection rows and trees accept input only in Idle, and leaving Idle
            // closes any open popup.
            sourcePicker.IsLocked = !idle;
            targetPicker.IsLocked = !idle;
            if (!idle)
            {
                SourceConnectionsPopup.IsOpen = false;
                TargetConnectionsPopup.IsOpen = false;
            }

            SourceConnectionRow.IsEnabled = idle;
            TargetConnectionRow.IsEnabled = idle;
            RefreshConnectionRows();
            SourceConnectionTree.IsEnabled = idle;
            TargetConnectionTree.IsEnabled = idle;
            sourceTree.IsEnabled = idle;

            targetTree.IsEnabled = idle;

            // A dropped target still enables the button, since CreateTargetDatabase reconnects
            // first.
            NewDatabaseButton.IsEnabled = idle && (targetPicker.ListingConnection != null || targetPicker.IsDropped);
            if (!idle)
            {
                CloseDumpOptions();
            }

            // A folder target has no server databases: no new-database button and no search box.
            NewDatabaseButton.Visibility = targetTree.Folder is null ? Visibility.Visible : Visibility.Collapsed;
            TargetDatabaseSearchField.Visibility = targetTree.Folder is null ? Visibility.Visible : Visibility.Collapsed;

            // Backing up the target first is offered only for MySQL-family targets.
            BackUpTargetCheckBox.IsEnabled = idle;
            BackUpTargetCheckBox.Visibility = targetPicker.Engine is { } engine && engine.IsMySQLFamily()
                ? Visibility.Visible : Visibility.Collapsed;

            SyncButton.IsEnabled = idle;
            ScheduleButton.IsEnabled = idle;
        }

        void SetState(SyncWindowState next)
        {
            // Every state change refreshes the controls.
            state = next;
            UpdateControls();
        }

        // The per connection+database dump options popup.
        void ShowDumpOptions(SyncDatabaseNode database, FrameworkElement button)
        {
            // A second press on the same dot only closes the popup; a press on another dot closes
            // it and opens one for that database.
            if (dumpOptionsPopup?.IsOpen == true)
            {
                var wasThisOne = dumpOptionsButton == button;
                CloseDumpOptions();
                if (wasThisOne)
                {
                    return;
                }
            }
            var model = sourcePicker.Model;
            // Opens only in Idle, with a source connection whose engine is known.
            if (model is null || sourcePicker.Engine is not { } engine || state != SyncWindowState.Idle)
            {
                return;
            }
            var name = database.Name;
            var (options, isOwn) = SyncDumpOptionsStore.OptionsFor(model, name);
            var view = new SyncDumpOptionsView(engine, name, options, isOwn,
                () => SyncDumpOptionsStore.EveryDatabase,
                (chosen, scope) =>
                {
                    // Saving refreshes the tree cells, so the dot colors follow the saved options.
                    SyncDumpOptionsStore.Save(chosen, model, name, scope);
                    sourceTree.RefreshCells();
                });
            var popup = new Popup
            {
                Child = view, PlacementTarget = button, Placement = PlacementMode.Right,
                StaysOpen = false, AllowsTransparency = true
            };
            popup.Closed += (_, _) =>
            {
                // A closed popup clears the field only if no newer popup replaced it.
                if (ReferenceEquals(dumpOptionsPopup, popup))
                {
                    dumpOptionsPopup = null;
                }
            };
            dumpOptionsPopup = popup;
            dumpOptionsButton = button;
            popup.IsOpen = true;
        }

        void CloseDumpOptions()
        {
            if (dumpOptionsPopup is not null)
            {
                dumpOptionsPopup.IsOpen = false;
                dumpOptionsPopup = null;
            }
        }

        // The right-click menu's Rename for a dump file in a folder target. Blank keeps the pattern's name.
        void RenameDumpFile(SyncDatabaseNode file)
        {
            var source = file.Source;
            // Works only for files that have a source database, and only in Idle.
            if (source is null || state != SyncWindowState.Idle)
            {
                return;
            }
            var window = new SyncRenameWindow(this, Localizer.Localized("Sync_rename"), string.Format(Localizer.Localized("Sync_dump_saved_under_name"), source), file.Name);
            // After the pattern is edited, the name field takes the name the pattern now gives, if
            // there is one.
            window.PatternClicked = () =>
            {
                EditDumpFileNamePattern(window, source);
                if (AutomaticDumpFileName(source) is { } suggested)
                {
                    window.FileName = suggested;
                }
            };
            // A cancelled dialog, or a name that cleans to nothing, ends without a change.
            if (window.Ask() is not string typed || DumpFileName(typed, file.Name) is not string name)
            {
                return;
            }
            // Names longer in UTF-8 bytes than LongestDumpFileName are refused.
            if (Encoding.UTF8.GetByteCount(name) > LongestDumpFileName)
            {
                ShowMessage(Localizer.Localized("Sync_name_too_long"), string.Format(Localizer.Localized("Sync_name_up_to_bytes"), LongestDumpFileName));
                return;
            }
            var engine = sourceTree.Engine;
            var pattern = engine is { } sourceEngine ? PatternFileName(source, sourceEngine) : null;
            // Typing the pattern name or the automatic name removes the rename, so later pattern
            // changes apply again; any other new name is stored.
            if (name == pattern || name == AutomaticDumpFileName(source))
            {
                dumpFileRenames.Remove(source);
            }
            else if (name != file.Name)
            {
                dumpFileRenames[source] = name;
            }
            ReloadPreview();
        }

        void EditDumpFileNamePattern(Window owner, string database)
        {
            var context = DumpFileNameContext(database);
            // The pattern list is saved only when the dialog is confirmed; the preview reloads
            // either way.
            var sheet = new ExportFileNameCustomizeWindow(context, AppDelegate.AppSetting.BackupFileNamePatterns.ToList()) { Owner = owner };
            if (sheet.ShowDialog() == true)
            {
                var selection = AppDelegate.AppSetting.BackupFileNamePatterns;
                selection.Clear();
                selection.AddRange(sheet.SelectedPatterns);
                AppDelegate.AppSetting.Save();
            }
            ReloadPreview();
        }

        // This database's naming context: the connection and database, and the schema when
        // all ticked tables live in one.
        ExportFileNameContext DumpFileNameContext(string database)
        {
            return new ExportFileNameContext
            {
                Connection = sourcePicker.Model,
                DatabaseName = database,
                SchemaName = DumpedSchema(database),
                TableNameFallback = "unknown_table",
                DefaultName = database
            };
        }

        string DumpedSchema(string database)
        {
            // Null unless the database is ticked with a partial choice whose tables all share one
            // schema.
            var node = sourceTree.Chosen.FirstOrDefault(node => node.Name == database);
            if (node is null || sourceTree.ChoiceOf(node) is not { IsWholeDatabase: false } choice)
            {
                return null;
            }
            var schemas = choice.Checked.Select(table => table.Schema).Distinct().ToList();
            return schemas.Count == 1 ? schemas[0] : null;
        }

        string PatternFileName(string database, SyncEngine engine)
        {
            // The saved patterns are rendered for this database, then SyncDumpFile.FileName puts
            // the result in the engine's file form.
            var rendered = ExportFileNameService.Resolve(AppDelegate.AppSetting.BackupFileNamePatterns, DumpFileNameContext(database));
            return SyncDumpFile.FileName(rendered, engine);
        }

        // The name this database's dump would get without its own rename.
        string AutomaticDumpFileName(string source)
        {
            if (sourceTree.Engine is not { } engine)
            {
                return null;
            }
            // Works on a copy without this source's rename, so the result is the name it would
            // fall back to, keep-both numbering included.
            var renames = new Dictionary<string, string>(dumpFileRenames);
            renames.Remove(source);
            var names = DumpFileNames(sourceTree.Chosen.Select(database => database.Name).ToList(), engine, renames);
            return names.TryGetValue(source, out var name) ? name : null;
        }

        /// <summary>
        /// The limit is 251 bytes less what UniqueTemporaryName adds to an empty name.
        /// </summary>
        static int LongestDumpFileName => 251 - Encoding.UTF8.GetByteCount(SyncDumpFile.UniqueTemporaryName(""));

        // The typed name minus what the file system cannot hold: invalid characters become -,
        // leading and trailing dots go, and the old extension is kept unless a dump extension was typed.
        static string DumpFileName(string text, string old)
        {
            // Example: typing my:dump.sql for the old name shop.sql replaces the colon with a
            // dash, and the extensions match, so the result is my-dump.sql. A name of only dots
            // trims to empty and returns null.
            var name = text.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '-');
            }
            name = name.TrimStart('.').TrimEnd('.');
            if (name.Length == 0)
            {
                return null;
            }
            var oldExtension = Path.GetExtension(old).TrimStart('.');
            var newExtension = Path.GetExtension(name).TrimStart('.');
            if (oldExtension.Length > 0
                && !string.Equals(newExtension, oldExtension, StringComparison.OrdinalIgnoreCase)
                && !SyncDumpFile.IsDumpExtension(newExtension))
            {
                name += "." + oldExtension;
            }
            return name;
        }

        void RefreshConnectionRows()
        {
            // A folder side shows its path; a connection side shows the listed connection and
            // whether it is still listing.
            if (sourceTree.Folder is var sourceFolder and not null)
            {
                SourceConnectionRow.ShowFolder(sourceFolder);
            }
            else
            {
                SourceConnectionRow.Show(Listed(sourcePicker.Model), sourcePicker.IsListing);
            }
            if (targetTree.Folder is var targetFolder and not null)
            {
                TargetConnectionRow.ShowFolder(targetFolder);
            }
            else
            {
                TargetConnectionRow.Show(Listed(targetPicker.Model), targetPicker.IsListing);
            }
        }

        void ChooseFolder(SyncSide side)
        {
            if (state != SyncWindowState.Idle)
            {
                return;
            }
            SyncDatabaseTree current = side == SyncSide.Source ? sourceTree : targetTree;
            // Existence checks are off so the placeholder name can be confirmed; its directory
            // then becomes the folder in the last branch below.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Localizer.Localized("Sync_choose_folder_or_files"),
                Multiselect = true,
                CheckFileExists = false,
                ValidateNames = false,
                // Pressing Open with nothing chosen takes this folder.
                FileName = Localizer.Localized("Sync_this_folder_file_name")
            };
            if (current.Folder is { } shown && Directory.Exists(shown))
            {
                dialog.InitialDirectory = shown;
            }
            // State is checked again because the dialog is modal.
            if (dialog.ShowDialog(this) != true || state != SyncWindowState.Idle)
            {
                return;
            }

            // Chosen files are ticked in their folder; files from other folders are left out.
            var files = dialog.FileNames.Where(File.Exists).ToList();
            // The folder of the first existing file wins, compared without case. Its files are
            // ticked, and a message follows when others were left out.
            if (files.Count > 0)
            {
                var folder = Path.GetDirectoryName(files[0]) ?? "";
                var inFolder = files.Where(file => string.Equals(Path.GetDirectoryName(file), folder, StringComparison.OrdinalIgnoreCase)).ToList();
                UseFolder(folder, side, inFolder.Select(Path.GetFileName).ToList());
                if (inFolder.Count < files.Count)
                {
                    ShowMessage(Localizer.Localized("Sync_files_one_folder"), string.Format(Localizer.Localized("Sync_side_is_folder_now"), SyncDumpFile.DisplayPath(folder)));
                }
            }
            else if (Path.GetDirectoryName(dialog.FileName) is { } picked && Directory.Exists(picked))
            {
                // With no existing file, the directory of the typed or placeholder name is used
                // and nothing is ticked.
                UseFolder(picked, side, new List<string>());
            }
        }

        void UseFolder(string folder, SyncSide side, List<string> names)
        {
            (side == SyncSide.Source ? sourcePicker : targetPicker).Close();
            (side == SyncSide.Source ? sourceConnections : targetConnections).DeselectAll();
            // A source folder also clears the filter, the dump options and the renames before the
            // reset. A target folder first closes the runner's target connections.
            if (side == SyncSide.Source)
            {
                SourceDatabaseSearchField.Text = "";
                sourceTree.Filter("");
                CloseDumpOptions();
                dumpFileRenames.Clear();
                sourceTree.Reset(folder);
                if (names.Count > 0)
                {
                    sourceTree.Tick(names);
                }
            }
            else
            {
                runner.CloseTargetConnections();
                TargetDatabaseSearchField.Text = "";
                targetTree.Filter("");
                dumpFileRenames.Clear();
                targetTree.Reset(folder);
            }
            // Host sessions, rows and controls are brought in line with the new side.
            CloseUnusedHostSessions();
            RefreshConnectionRows();
            UpdateControls();
        }

        // The connection as the connection list currently holds it, else the picked model.
        static Connection Listed(Connection model)
        {
            if (model == null)
            {
                return null;
            }
            // Matches by Key through groups and source sections, so edits made in the connection
            // list appear on the row.
            var snapshot = ConnectionService.GetConnectionListSnapshotForUi();
            var listed = snapshot.Roots.SelectMany(Flatten).FirstOrDefault(connection => connection.Key == model.Key);
            return listed ?? model;
        }

        static IEnumerable<Connection> Flatten(object item)
        {
            switch (item)
            {
                // A connection yields itself, groups and sections recurse into their members, and
                // any other item yields nothing.
                case Connection connection:
                    yield return connection;
                    break;
                case ConnectionGroup group:
                    foreach (var nested in group.Members.SelectMany(Flatten))
                    {
                        yield return nested;
                    }
                    break;
                case ConnectionSourceSection section:
                    foreach (var nested in section.Members.SelectMany(Flatten))
                    {
                        yield return nested;
                    }
                    break;
            }
        }

        void ThemeDidChange(object sender, EventArgs args)
        {
            sourceTree.RefreshCells();
            targetTree.RefreshCells();
        }

        void ConnectionsDidChange(object sender, EventArgs args)
        {
            // Applied through SyncMain.Async, with both lists taking the same snapshot.
            SyncMain.Async(() =>
            {
                var snapshot = ConnectionService.GetConnectionListSnapshotForUi();
                sourceConnections.Apply(snapshot);
                targetConnections.Apply(snapshot);
                RefreshConnectionRows();
            });
        }

        void TogglePopup(Popup popup, SyncConnectionList list)
        {
            if (popup.IsOpen)
            {
                popup.IsOpen = false;
                return;
            }
            // The popup is at least as wide as its side, up to 440.
            if (popup.Child is FrameworkElement { } choices
                && popup.PlacementTarget is FrameworkElement anchor)
            {
                // Example: an anchor 250 wide gives 300, one 380 wide gives 380, and one 500 wide
                // gives 440.
                choices.Width = Math.Min(440, Math.Max(MinimumSideWidth, anchor.ActualWidth));
            }
            popup.IsOpen = true;
            list.Focus();
        }

        // A pick made with the keyboard keeps the popup open.
        static void ClosePopupAfterPick(Popup popup, SyncConnectionList list)
        {
            if (list.SelectedByKey)
            {
                return;
            }
            // A mouse pick closes the popup through SyncMain.Async.
            SyncMain.Async(() => { popup.IsOpen = false; });
        }

        void SourceDidChange()
        {
            lastFacts = null;
            // Several ticked sources switch to same-name mode, so the target choice is disabled
            // and cleared.
            var several = sourceTree.Chosen.Count > 1;
            targetTree.AllowsChoosing = !several;
            if (several)
            {
                targetTree.ClearChoice();
            }
            ReloadPreview();
            UpdateControls();
        }

        void TargetDidChange()
        {
            lastFacts = null;
            ReloadPreview();
            UpdateControls();
        }

        // Several ticked sources, or one without a chosen target database, go into databases of the same name.
        bool SyncsIntoSameNames
        {
            get
            {
                var count = sourceTree.Chosen.Count;
                // Example: one ticked source with no chosen target gives true; none ticked gives
                // false.
                return count > 1 || count == 1 && targetTree.ChosenDatabase == null;
            }
        }

        void ReloadPreview()
        {
            var chosen = sourceTree.Chosen;
            // In same-name mode only the mapping of sources to target names is shown.
            if (SyncsIntoSameNames)
            {
                targetTree.ShowMapping(SameNameMapping(chosen));
                return;
            }
            targetTree.ShowMapping(null);
            if (targetTree.Folder != null)
            {
                return;
            }
            // Without the target's relations there is nothing to compare yet.
            var existing = targetTree.Relations;
            if (existing == null)
            {
                return;
            }
            var incoming = new HashSet<SyncObjectName>();
            var first = chosen.FirstOrDefault();
            // A whole database brings all its source relations, or a note row while they are
            // unread or failed. A source with ArchiveSchemas is passed through
            // SyncRestoreList.Settled against the target. A partial choice brings its ticked
            // tables and added views.
            if (first != null && sourceTree.ChoiceOf(first) is { } choice)
            {
                if (choice.IsWholeDatabase)
                {
                    var relations = first.Relations;
                    if (relations == null)
                    {
                        var note = first.State == SyncLoadState.Failed ? Localizer.Localized("Sync_source_couldnt_be_read") : Localizer.Localized("Sync_reading_source");
                        if (first.File != null)
                        {
                            note = first.State != SyncLoadState.Failed ? Localizer.Localized("Sync_reading_file") : first.Note ?? "";
                        }
                        targetTree.ShowPreview(new List<object> { new SyncMessageNode(note) });
                        return;
                    }
                    incoming = new HashSet<SyncObjectName>(relations);
                    if (first.ArchiveSchemas is { } schemas)
                    {
                        incoming = SyncRestoreList.Settled(relations, schemas, existing);
                    }
                }
                else
                {
                    incoming = new HashSet<SyncObjectName>(choice.Checked.Concat(choice.AddedViews));
                }
            }
            var statuses = new Dictionary<SyncObjectName, SyncPreviewStatus>();
            // Dependents from the last explicit plan that are not coming along are marked as
            // blocking, by their kind.
            foreach (var dependent in lastFacts?.Dependents ?? new List<SyncDependent>())
            {
                if (!incoming.Contains(dependent.Object) && !statuses.ContainsKey(dependent.Object))
                {
                    statuses[dependent.Object] = SyncPreviewStatus.Blocks(dependent.Kind);
                }
            }
            // Incoming objects are marked replace or create, and every other existing object is
            // kept.
            foreach (var name in incoming)
            {
                statuses[name] = existing.Contains(name) ? SyncPreviewStatus.Replace : SyncPreviewStatus.Create;
            }
            foreach (var name in existing.Where(name => !statuses.ContainsKey(name)))
            {
                statuses[name] = SyncPreviewStatus.Kept;
            }
            // Rows are sorted by object name.
            var rows = statuses.OrderBy(pair => pair.Key)
                .Select(pair => (object)new SyncPreviewNode(pair.Key, pair.Value))
                .ToList();
            targetTree.ShowPreview(rows);
        }

        SyncTargetMapping SameNameMapping(List<SyncDatabaseNode> databases)
        {
            if (targetTree.Folder != null)
            {
                // A folder target maps sources to their dump file names; without a known source
                // engine there is no mapping.
                if (sourceTree.Engine is not { } sourceEngine)
                {
                    return null;
                }
                var sources = databases.Select(database => database.Name).ToList();
                var files = DumpFileNames(sources, sourceEngine);
                return new SyncTargetMapping
                {
                    Created = sources.Where(files.ContainsKey).Select(source => files[source]).ToList(),
                    Sources = sources
                };
            }
            // There is no mapping until the target engine is known and its databases are listed.
            if (targetPicker.Engine is not { } engine || TargetDatabaseNames() is not { } names)
            {
                return null;
            }
            var mapping = new SyncTargetMapping();
            foreach (var database in databases)
            {
                // File sources use the database name derived from the file.
                var name = database.File == null ? database.Name : SyncDumpFile.DatabaseName(database.Name);
                var existing = Matching(name, names, engine);
                // Names already on the target count as existing, and new names are added once,
                // without case on MySQL-family engines.
                if (existing != null)
                {
                    mapping.Existing.Add(existing);
                }
                else if (Matching(name, mapping.Created, engine) == null)
                {
                    mapping.Created.Add(name);
                }
            }
            return mapping;
        }

        // The dump file name per source database: its rename or pattern name, or a keep-both
        // name when that is taken in the target.
        Dictionary<string, string> DumpFileNames(List<string> sources, SyncEngine engine, Dictionary<string, string> renames = null)
        {
            renames ??= dumpFileRenames;
            // A rename wins over the pattern name.
            var wanted = sources.Select(source => renames.TryGetValue(source, out var renamed) ? renamed : PatternFileName(source, engine)).ToList();
            var taken = targetTree.Databases.Select(node => node.Name).ToList();
            if (targetTree.Folder is { } folder)
            {
                // When the folder cannot be read, only the tree's names count as taken.
                try
                {
                    taken.AddRange(Directory.EnumerateFileSystemEntries(folder).Select(entry => Path.GetFileName(entry)));
                }
                catch
                {
                }
            }
            var names = new Dictionary<string, string>();
            // In the first pass every wanted name that is free is given out and marked taken; the
            // second pass gives the rest keep-both names. A source whose wanted name is free
            // therefore keeps it, even when an earlier source needs a keep-both name.
            for (var index = 0; index < sources.Count; index++)
            {
                if (SyncDumpFile.MatchingFile(wanted[index], taken) == null)
                {
                    names[sources[index]] = wanted[index];
                    taken.Add(wanted[index]);
                }
            }
            for (var index = 0; index < sources.Count; index++)
            {
                if (!names.ContainsKey(sources[index]))
                {
                    var name = SyncDumpFile.KeepBothFileName(wanted[index], taken);
                    names[sources[index]] = name;
                    taken.Add(name);
                }
            }
            return names;
        }

        List<string> TargetDatabaseNames()
        {
            // Null until the target has a listing connection and its tree is listed.
            if (targetPicker.ListingConnection == null || !targetTree.IsListed)
            {
                return null;
            }
            return targetPicker.ListedNames;
        }

        // The name in the list that the engine takes for this one; MySQL-family engines ignore case.
        internal static string Matching(string name, IEnumerable<string> names, SyncEngine engine)
        {
            // An exact match wins. Only MySQL-family engines fall back to a match without case,
            // which returns the listed spelling. Example: Shop against [shop] gives shop there and
            // null on other engines.
            var list = names as IList<string> ?? names.ToList();
            if (list.Contains(name))
            {
                return name;
            }
            if (!engine.IsMySQLFamily())
            {
                return null;
            }
            var lowered = name.ToLowerInvariant();
            return list.FirstOrDefault(item => item.ToLowerInvariant() == lowered);
        }

        // name_2, name_3, ... cut to the engine's identifier limit.
        static string KeepBothName(string name, List<string> taken, SyncEngine engine)
        {
            // Example: on PostgreSQL a 63-byte ASCII name is cut to 61 bytes before adding _2. If
            // that is taken, _3 is tried with the stem cut again from the full name. Other engines
            // count code points up to 64, and the loop ends only at a free name.
            for (var number = 2; ; number++)
            {
                var suffix = "_" + number;
                var stem = name;
                if (engine == SyncEngine.PostgreSQL)
                {
                    while (stem.Length > 0 && Encoding.UTF8.GetByteCount(stem) + suffix.Length > 63)
                    {
                        stem = stem.Substring(0, stem.Length - 1);
                    }
                }
                else
                {
                    while (stem.Length > 0 && CodePoints(stem) + suffix.Length > 64)
                    {
                        stem = stem.Substring(0, stem.Length - 1);
                    }
                }
                var candidate = stem + suffix;
                if (Matching(candidate, taken, engine) == null)
                {
                    return candidate;
                }
            }
        }

        static int CodePoints(string text)
        {
            var count = 0;
            // Low surrogates are skipped, so a surrogate pair counts as one code point.
            for (var index = 0; index < text.Length; index++)
            {
                if (!char.IsLowSurrogate(text[index]))
                {
                    count++;
                }
            }
            return count;
        }
    }
}
