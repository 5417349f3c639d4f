/*
 * Starts a sync, runs it and drives the log sheet that shows it. StartSync chains reconnecting
 * dropped connections, building the request, confirming safe mode, opening the log sheet and
 * planning. SetUpRunner connects the runner's callbacks to logging, progress, checkpoints, backup
 * restore and the end of the run. RunDidEnd settles the sheet's outcome, refreshes listings and
 * sizes, and closes the window when a stop was asked for while closing. The log sheet helpers keep
 * logSheet and checkpointStages in step with what the logger shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Sync
{
    public partial class SyncWindow
    {
        void StartSync(object sender, RoutedEventArgs e)
        {
            if (state != SyncWindowState.Idle)
            {
                // The button is disabled while a sync runs; a late menu/shortcut dispatch doesn't
                // reach the disabled control, so the command itself checks.
                return;
            }
            // Dropped connections on either side come back first.
            ReconnectDroppedConnections(new[] { SyncSide.Source, SyncSide.Target }, false, true, () =>
            {
                // Each callback checks Idle again because reconnects and dialogs run in between;
                // BeginLogSheet returns false for a request without pairs, which stops before
                // planning.
                MakeRequest(request =>
                {
                    if (state != SyncWindowState.Idle)
                    {
                        return;
                    }
                    ConfirmSafeMode(request, () =>
                    {
                        if (state != SyncWindowState.Idle || !BeginLogSheet(request))
                        {
                            return;
                        }
                        Plan(request);
                    });
                });
            });
        }

        void Run(List<SyncPlannedPair> planned)
        {
            SetState(SyncWindowState.Running);
            // The targets are stored in run order for the pair counter and for matching outcomes
            // to databases after the run.
            runTargets = planned.Select(item => item.Pair.Target.Database).ToList();
            runner.Run(planned);
        }

        void SetUpRunner()
        {
            runner.Log = AppendLog;
            // Progress lines are dropped while no log sheet is open.
            runner.Progress = line => { if (logSheet is not null) logger.ShowProgress(line); };
            // These are lambdas, so the checkbox and dump options are read as they are when the
            // runner calls them.
            runner.BacksUpTarget = () => BackUpTargetCheckBox.IsChecked == true;
            runner.DumpOptions = (model, database) => SyncDumpOptionsStore.OptionsFor(model, database).Item1;
            runner.ConnectSource = (source, completion) =>
            {
                // The source database is looked up again at connect time; a database unticked
                // since planning fails the pair with a message.
                if (sourceTree.ChosenDatabase(source.Database) is not { } node)
                {
                    completion(null, string.Format(Localizer.Localized("Sync_isnt_ticked_any_more"), source.Label));
                    return;
                }
                sourceTree.ConnectionFor(node, completion);
            };
            // The runner is told to stop once the window is closing after a stop or the app is
            // quitting.
            runner.Stops = () => closesWhenStopped || stopsForQuit;
            runner.Notify = Notify;
            runner.AsksToRestoreBackup = OfferBackupRestore;
            runner.Ended = RunDidEnd;
            runner.PairStarted = (index, planned) =>
            {
                // The header counts databases, as in database 2 of 3, only for runs with several
                // targets.
                var header = runTargets.Count > 1
                    ? string.Format(Localizer.Localized("Sync_database_n_of_n_note"), index + 1, runTargets.Count)
                    : null;
                // Whether the restore list is written before an upload decides which column it ticks.
                var steps = planned.Plan.Steps;
                var restoreMark = steps.FindIndex(step => step.Kind == SyncStepKind.MakeRestoreList);
                listsBeforeUpload = restoreMark >= 0 && steps.Skip(restoreMark + 1)
                    .Any(step => step.Kind == SyncStepKind.Upload);
                ShowCheckpoints(SyncStages.Of(planned.Pair, planned.Plan), planned.Pair, header);
            };
            runner.StepStarted = step =>
            {
                // Each step maps to a stage; a stage missing from checkpointStages gives index -1
                // and reaches no checkpoint.
                var stage = SyncStages.StageOf(step);
                if (step.Kind == SyncStepKind.MakeRestoreList && listsBeforeUpload && checkpointStages.Contains(SyncStage.Transfer))
                {
                    stage = SyncStage.Transfer;
                }
                var checkpoint = checkpointStages.IndexOf(stage);
                if (checkpoint >= 0)
                {
                    logger.ReachCheckpoint(checkpoint);
                }
            };
        }

        // Asks over the log sheet whether to restore the backup taken before the run.
        void OfferBackupRestore(string backup, Action<bool> answer)
        {
            // Without a log sheet the answer is no; declining, or a quit in progress, also answers
            // no.
            var window = logSheet;
            if (window is null)
            {
                answer(false);
                return;
            }
            var time = new SyncAlertWindow(window,
                Localizer.Localized("Sync_restore_backup_question"),
                string.Format(Localizer.Localized("Sync_restore_backup_text"), backup),
                new[] { Localizer.Localized("Sync_restore_the_backup"), Localizer.Localized("Sync_not_now") }).Ask();
            if (time != 0 || stopsForQuit)
            {
                answer(false);
                return;
            }
            // The sheet is resumed before the yes is given.
            logger.ResumeSheet(window);
            answer(true);
        }

        // MySQL-family sizes are forgotten for the databases the run touched; other engines read them again.
        void ShowSizesAfterRun(SyncConnectionPicker picker, SyncDatabaseTree tree, List<SyncPairOutcome> outcomes)
        {
            // Targets and outcomes are paired by index. Example: targets [a, b, c] with outcomes
            // [Done, Failed, NotRun] give ran [a, b].
            var ran = runTargets.Zip(outcomes, (target, outcome) => (Target: target, Outcome: outcome))
                .Where(pair => pair.Outcome != SyncPairOutcome.NotRun)
                .Select(pair => pair.Target)
                .ToList();
            if (picker.Engine is { } engine && engine.IsMySQLFamily())
            {
                tree.ForgetSizes(ran);
                return;
            }
            picker.ReadSizes();
            (tree as SyncSourceTree)?.ReadTableSizes(ran);
        }

        void RunDidEnd(List<SyncPairOutcome> outcomes)
        {
            lastFacts = null;
            // The sheet outcome follows the last pair that ran: Failed stays failed, Done becomes
            // synced, and any other value counts as skipped.
            var last = outcomes.LastOrDefault(outcome => outcome != SyncPairOutcome.NotRun);
            var result = last switch
            {
                SyncPairOutcome.Failed => LogCheckpointOutcome.Failed,
                SyncPairOutcome.Done => LogCheckpointOutcome.Synced,
                _ => LogCheckpointOutcome.Skipped
            };
            FinishLogSheet(result);
            // While quitting, only the sheet is finished; listings and the window are left as they
            // are.
            if (stopsForQuit)
            {
                return;
            }
            // A failure drops lost connections unless the window is closing after the stop.
            if (outcomes.Contains(SyncPairOutcome.Failed) && !closesWhenStopped)
            {
                SyncDidFail();
            }
            // The target is listed again only if it was listed before, and the outcomes decide
            // which databases' sizes are updated.
            if (targetPicker.ListingConnection is not null && targetTree.IsListed)
            {
                var targetOutcomes = outcomes;
                targetPicker.Relist(names =>
                {
                    targetTree.ShowDatabases(names);
                    ShowSizesAfterRun(targetPicker, targetTree, targetOutcomes);
                });
            }
            // Source and target on one connection: the source sizes changed too.
            if (sourcePicker.Model is { } sourceModel && targetPicker.Model is { } targetModel
                && sourceTree.IsListed && sourceModel.Key == targetModel.Key)
            {
                ShowSizesAfterRun(sourcePicker, sourceTree, outcomes);
            }
            targetTree.ReloadFiles();
            targetTree.ReadRelations(true);
            ReloadPreview();
            // A close asked for during the run happens now that the run has ended.
            if (closesWhenStopped)
            {
                CloseLogSheet();
                SetState(SyncWindowState.Idle);
                CloseWindow();
            }
        }

        // Only when neither this window nor its log sheet is active.
        void Notify(string message, SyncNotificationState notification)
        {
            if (stopsForQuit)
            {
                return;
            }
            if (IsActive || logSheet?.IsActive == true)
            {
                return;
            }
            SyncTaskbarFlash.Flash(this);
            ToastInAppService.Shared.ShowToast(Localizer.Localized("Sync_notification_title"), message,
                notification == SyncNotificationState.Information ? NotificationState.Success : NotificationState.Error);
        }

        bool BeginLogSheet(SyncRequest request)
        {
            // Returns false when the request has no pairs.
            if (request.Pairs.FirstOrDefault() is not { } first)
            {
                return false;
            }
            logger.ClearLog();
            var title = string.Format(Localizer.Localized("Sync_log_title"), first.Source.Label, first.Target.Label);
            if (request.Pairs.Count > 1 && first.RestoresFile)
            {
                title = string.Format(Localizer.Localized("Sync_log_title_files"), request.Pairs.Count, first.Source.PlaceName, first.Target.PlaceName);
            }
            else if (request.Pairs.Count > 1)
            {
                title = string.Format(Localizer.Localized("Sync_log_title_databases"), request.Pairs.Count, first.Source.PlaceName, first.Target.PlaceName);
            }
            // Before planning, the stages come from the first pair alone; ShowCheckpoints replaces
            // them once a plan exists.
            checkpointStages = SyncStages.Of(first, null);
            logSheet = logger.BeginSheet(title, this, LogSheetSize, checkpointStages.Select(stage => stage.Title(first)).ToList(),
                false, CancelSync, () =>
                {
                    logSheet = null;
                    SetState(SyncWindowState.Idle);
                });
            return true;
        }

        void FinishLogSheet(LogCheckpointOutcome outcome = LogCheckpointOutcome.Failed)
        {
            // Ended counts as free in ConnectionsAreFree, so drops after a finished run can close
            // connections.
            SetState(SyncWindowState.Ended);
            logger.EndCheckpoints(outcome);
            if (logSheet != null)
            {
                logger.FinishSheet(logSheet);
            }
        }

        void ShowCheckpoints(List<SyncStage> stages, SyncPair pair, string note)
        {
            // Stored so that StepStarted's index lookups match the checkpoints shown.
            checkpointStages = stages;
            logger.ShowCheckpoints(stages.Select(stage => stage.Title(pair)).ToList(), 0, note);
        }

        void CloseLogSheet()
        {
            var sheet = logSheet;
            if (sheet == null)
            {
                return;
            }
            // The field is cleared before closing so that nothing logs into a sheet that is going
            // away.
            logSheet = null;
            logger.CloseSheet(sheet);
        }

        void AppendLog(string line)
        {
            if (logSheet == null)
            {
                return;
            }
            // Trailing newlines are trimmed because AppendLine adds the line break.
            logger.AppendLine(line.TrimEnd('\n', '\r'));
        }

        void ShowMessage(string title, string text)
        {
            SourceConnectionsPopup.IsOpen = false;
            TargetConnectionsPopup.IsOpen = false;
            // With a log sheet open the alert belongs to it, otherwise to this window; open
            // connection popups are closed first.
            new SyncAlertWindow(logSheet ?? this, title, text, new[] { Localizer.Localized("Ok") }).Ask();
        }
    }
}
