/*
 * Creates new databases on the target connection and keeps the window's connections usable after
 * failures. AskNewDatabase collects a name through a dialog and runs CREATE DATABASE on the
 * connection's queue through SQLResponseTask. It then lists the target again and chooses the new
 * database. DropLostConnections asks the picker and tree on each chosen side to drop connections
 * that were lost, and ReconnectDroppedConnections later brings dropped ones back one at a time
 * through ReconnectInTurn. The drops receive ConnectionsAreFree, which is false in any state but
 * Idle or Ended and while the runner is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Sync
{
    public partial class SyncWindow
    {
        void AskNewDatabase(SyncDatabase listing)
        {
            // The callback receives the typed name, encoding and collation; an empty name shows a
            // message and returns without running a statement.
            var window = new CreateDatabaseWindow(listing.Service, (name, encoding, collation) =>
            {
                if (string.IsNullOrEmpty(name))
                {
                    ShowMessage(Localizer.Localized("Sync_invalid_name"), Localizer.Localized("Sync_enter_another_name"));
                    return;
                }
                // A failed or missing response shows its message and drops the target connection
                // if it was lost; on success the target is listed again so the new name appears.
                SyncMain.Then(SQLResponseTask(listing.Service, name, encoding, collation), (result, error) =>
                {
                    if (result == null || result.IsOk == false)
                    {
                        ShowMessage(Localizer.Localized("Sync_error_statement"), result?.Message ?? error?.Message ?? "");
                        DropLostConnections(new[] { SyncSide.Target });
                        return;
                    }
                    // The target side moved or a sync started while the statement ran.
                    if (!ReferenceEquals(listing, targetPicker.ListingConnection) || state != SyncWindowState.Idle)
                    {
                        return;
                    }
                    // After relisting, sizes are read again; when the target tree does not allow
                    // choosing, as with several ticked sources, only the preview is refreshed and
                    // no database is chosen.
                    targetPicker.Relist(names =>
                    {
                        targetTree.ShowDatabases(names);
                        targetPicker.ReadSizes();
                        if (!targetTree.AllowsChoosing)
                        {
                            ReloadPreview();
                            return;
                        }
                        // A filter hiding the new database is cleared before it is chosen.
                        if (!targetTree.Shows(name))
                        {
                            TargetDatabaseSearchField.Text = "";
                            targetTree.Filter("");
                        }
                        targetTree.Choose(name);
                    });
                });
            });
            window.Owner = this;
            window.ShowDialog();
        }

        // Runs CREATE DATABASE on the service's queue.
        static System.Threading.Tasks.Task<SQLResponse> SQLResponseTask(DatabaseService service, string name, string encoding, string collation)
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline on the
            // queue's thread when SetResult is called there. Exceptions become a failed
            // SQLResponse, so the task always completes with a result instead of faulting.
            var completion = new System.Threading.Tasks.TaskCompletionSource<SQLResponse>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            service.Queue.Enqueue(() =>
            {
                try
                {
                    completion.SetResult(service.CreateDatabase(name, encoding, collation));
                }
                catch (Exception error)
                {
                    completion.SetResult(new SQLResponse(false, error.Message));
                }
            });
            return completion.Task;
        }

        void CloseUnusedHostSessions()
        {
            // Passes the runner the models still picked on either side, leaving out an empty side.
            runner.CloseHostSessions(new[] { sourcePicker.Model, targetPicker.Model }.Where(model => model != null));
        }

        /// <summary>
        /// True only in Idle or Ended with the runner inactive; it is handed to the drop calls as a
        /// lambda, so the callee reads it instead of getting a value fixed at the call.
        /// </summary>
        bool ConnectionsAreFree => (state == SyncWindowState.Idle || state == SyncWindowState.Ended) && !runner.IsActive;

        void SyncDidFail()
        {
            // Target connections are closed only when no plan or run still needs them; the
            // lost-connection check then runs on both sides.
            if (ConnectionsAreFree)
            {
                runner.CloseTargetConnections();
            }
            DropLostConnections(new[] { SyncSide.Source, SyncSide.Target });
        }

        void DropLostConnections(SyncSide[] sides, Action then = null)
        {
            // pending counts outstanding callbacks, two per side, and started stays false until
            // every drop is issued, so callbacks that finish synchronously cannot run then early.
            // Example for both sides: pending rises to 2, the source callbacks bring it to 0 while
            // started is false, then the target adds 2. Whether its callbacks finish at once or
            // later, then runs exactly once, from the check after started is set or from the last
            // Done.
            var pending = 0;
            var started = false;
            void Done()
            {
                pending--;
                if (started && pending == 0)
                {
                    then?.Invoke();
                }
            }
            if (sides.Contains(SyncSide.Source))
            {
                pending += 2;
                sourcePicker.DropIfLost(() => ConnectionsAreFree, _ => Done());
                sourceTree.DropLost(() => ConnectionsAreFree, Done);
            }
            if (sides.Contains(SyncSide.Target))
            {
                pending += 2;
                // A target picker that really dropped its connection also closes the runner's
                // target connections.
                targetPicker.DropIfLost(() => ConnectionsAreFree, dropped =>
                {
                    if (dropped)
                    {
                        runner.CloseTargetConnections();
                    }
                    Done();
                });
                targetTree.DropIfLost(() => ConnectionsAreFree, Done);
            }
            started = true;
            if (pending == 0)
            {
                then?.Invoke();
            }
        }

        void ReconnectDroppedConnections(SyncSide[] sides, bool listingOnly, bool locks, Action then = null)
        {
            // Each step carries the name used in the failure title and a connect action that
            // reports null on success or an error text.
            var steps = new List<(string Name, Action<Action<string>> Connect)>();
            foreach (var (picker, side) in new[] { (sourcePicker, SyncSide.Source), (targetPicker, SyncSide.Target) })
            {
                if (sides.Contains(side) && picker.IsDropped)
                {
                    steps.Add((picker.Model?.Name ?? "", done => picker.Reconnect(done)));
                }
            }
            // With listingOnly false, the chosen target database's own connection is reconnected
            // too, after the pickers.
            if (!listingOnly && sides.Contains(SyncSide.Target) && targetTree.IsDropped && targetTree.ChosenDatabase is { } database)
            {
                steps.Add((targetTree.Label(database), done => targetTree.Reconnect(done)));
            }
            if (steps.Count == 0)
            {
                then?.Invoke();
                return;
            }
            // With locks, the window stays in Connecting while the steps run, which disables the
            // controls through SetState.
            if (locks)
            {
                SetState(SyncWindowState.Connecting);
            }
            ReconnectInTurn(steps, 0, locks, then);
        }

        // One reconnect after the other; the first failure stops the chain.
        void ReconnectInTurn(List<(string Name, Action<Action<string>> Connect)> steps, int index, bool locks, Action then)
        {
            // Every step succeeded: unlock and continue with then.
            if (index >= steps.Count)
            {
                if (locks)
                {
                    SetState(SyncWindowState.Idle);
                }
                then?.Invoke();
                return;
            }
            var step = steps[index];
            step.Connect(error =>
            {
                if (error == null)
                {
                    ReconnectInTurn(steps, index + 1, locks, then);
                    return;
                }
                // On failure then is never called and a deferred start is cancelled; an empty
                // error text stops the chain without a message.
                if (locks)
                {
                    SetState(SyncWindowState.Idle);
                }
                startsWhenTargetListed = false;
                if (error.Length > 0)
                {
                    ShowMessage(string.Format(Localizer.Localized("Sync_couldnt_connect_to_title"), step.Name), error);
                }
            });
        }
    }
}
