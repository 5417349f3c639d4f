/*
 * Runs queries that arrive through MCP against the current connection, deciding from its safe-mode
 * settings whether to run them at once, ask for confirmation, ask for the connection password, or
 * ask for agent approval. ExecuteMCPQueriesWithSafeModeAsync splits the query, picks a path, and
 * hands out a task that is finished by a shared complete callback. The confirmation handlers run
 * on the workspace dispatcher, bring the workspace tab forward, and show a SafeModeConfirmWindow
 * that is closed if the stop predicate turns true. Only after approval do they call execute, which
 * places the statements on DatabaseSv.Queue and reports back through the same callback.
 */
#pragma warning disable SYSLIB1054
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

namespace MelsaVel.Source.Windows.Workspace.Control;
using MelsaVel = global::MelsaVel.Source.MCP.MelsaVel;

public partial class WorkspaceController : UserControl
{
    /// <summary>
    /// Errors are returned in the Error element rather than as exceptions. The returned task can
    /// finish after this method returns, once a dialog is answered and the queued statements have
    /// run.
    /// </summary>
    internal Task<(IReadOnlyList<QueryResultInterface>? Results, string? Error)> ExecuteMCPQueriesWithSafeModeAsync(string query, int timeoutSeconds, Func<bool> shouldStop, bool asksApproval = false)
    {
        // Continuations run asynchronously so awaiting code is not resumed inline on the queue
        // thread or the UI thread that calls complete.
        var completion = new TaskCompletionSource<(IReadOnlyList<QueryResultInterface>? Results, string? Error)>(TaskCreationOptions.RunContinuationsAsynchronously);
        void complete(IReadOnlyList<QueryResultInterface>? results, string? error)
        {
            // TrySetResult makes any later call a no-op instead of throwing, so only the first
            // outcome reaches the caller.
            completion.TrySetResult((results, error));
        }

        try
        {
            var database = DatabaseSv.database;
            if (database == null)
            {
                complete(null, "Database driver is unavailable.");
                return completion.Task;
            }

            Models.Connection? connection = DatabaseSv.connection;
            if (connection == null)
            {
                complete(null, "Connection is unavailable.");
                return completion.Task;
            }

            var driver = database.Driver();
            var safeMode = connection.AdvancedSafeMode == 1;
            (List<string> queries, var singleStatement) = QueryClassifier.SplitQueries(DatabaseSv, query, safeMode);
            if (queries.Count == 0)
            {
                complete(null, "Query is empty.");
                return completion.Task;
            }

            // With advanced safe mode on, a query the classifier reports as a single statement
            // runs without any dialog, whatever SafeMode holds.
            if (safeMode && singleStatement)
            {
                ExecuteMCPQueries(query, queries, driver, shouldStop, complete);
                return completion.Task;
            }

            // SafeMode 0 runs directly unless approval is asked for, 1 shows the warning dialog,
            // and any other value requires the password. Dialog paths are posted to the UI
            // dispatcher, so this method returns before the user answers.
            switch (connection.SafeMode)
            {
                case 0 when !asksApproval:
                    ExecuteMCPQueries(query, queries, driver, shouldStop, complete);
                    break;
                case 0:
                    RunOnWorkspaceDispatcher(() => HandleMCPAgentApproval(queries, () => ExecuteMCPQueries(query, queries, driver, shouldStop, complete), shouldStop, complete), complete);
                    break;
                case 1:
                    RunOnWorkspaceDispatcher(() => HandleMCPWarningMode(queries, () => ExecuteMCPQueries(query, queries, driver, shouldStop, complete), shouldStop, complete), complete);
                    break;
                default:
                    RunOnWorkspaceDispatcher(() => HandleMCPSafeMode(queries, () => ExecuteMCPQueries(query, queries, driver, shouldStop, complete), shouldStop, complete), complete);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures while setting up are logged and turned into an error result, so the
            // returned task still completes.
            MelsaVel.Notice("MCP safe-mode query execution failed: " + ex.Message);
            complete(null, ex.Message);
        }

        return completion.Task;
    }

    /// <summary>
    /// All database work happens inside the action placed on DatabaseSv.Queue, and respond is
    /// called from there. When stopped partway, the results gathered so far are returned with no
    /// error.
    /// </summary>
    private void ExecuteMCPQueries(string query, List<string> queries, SQLDriver driver, Func<bool> shouldStop, Action<IReadOnlyList<QueryResultInterface>?, string?> respond)
    {
        DatabaseSv.Queue.Enqueue(() =>
        {
            try
            {
                List<QueryResultInterface> results = new();
                // Redis gets the whole original query as one command instead of the split
                // statements; if a stop is already requested the result list stays empty.
                if (driver == SQLDriver.Redis)
                {
                    if (!shouldStop())
                    {
                        results.Add(DatabaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command)));
                    }
                }
                else
                {
                    foreach (var statement in queries)
                    {
                        // The stop flag is checked before each statement, so a statement already
                        // running is not interrupted.
                        if (shouldStop())
                        {
                            MelsaVel.Notice("MCP query stopped: the remaining statements were not run");
                            break;
                        }

                        results.Add(DatabaseSv.ExecuteQuery(new QueryParams(statement, QueryType.Data, "", null, QuerySyntax.Command)));
                    }
                }

                // For Oracle, a commit is sent when at least one result has Status 0 and the full
                // query is classified Unsafe. For example, with two statements returning Status 0
                // and 1, the commit is still sent.
                if (driver == SQLDriver.Oracle && results.Any(result => result.Status == 0) && QueryClassifier.ClassifyTier(query, DatabaseSv).Tier == QueryTier.Unsafe)
                {
                    QueryResultInterface commit = DatabaseSv.ExecuteQuery(new QueryParams(DatabaseSv.database!.CommitTransaction(), QueryType.Data, "", null, QuerySyntax.Command));
                    // The commit result is added only when its Status is non-zero, so the caller
                    // sees it only when the commit itself reports a problem.
                    if (commit.Status != 0)
                    {
                        results.Add(commit);
                    }
                }

                respond(results, null);
            }
            catch (Exception ex)
            {
                MelsaVel.Notice("MCP query execution failed: " + ex.Message);
                respond(null, ex.Message);
            }
        });
    }

    /// <summary>
    /// Warning mode asks only for a yes or no; no password is checked.
    /// </summary>
    private void HandleMCPWarningMode(List<string> queries, Action execute, Func<bool> shouldStop, Action<IReadOnlyList<QueryResultInterface>?, string?> respond)
    {
        try
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow == null)
            {
                respond(null, "Workspace window is unavailable.");
                return;
            }

            if (DatabaseSv.database == null)
            {
                respond(null, "Driver is unavailable.");
                return;
            }

            PresentForMCPConfirmation(parentWindow);
            // Statements are joined with blank lines so each shows as its own paragraph in the
            // dialog.
            var ret = ShowMCPConfirmation(new SafeModeConfirmWindow(DatabaseSv.connection!, string.Join("\n\n", queries)) { Owner = parentWindow }, shouldStop);
            if (!ret)
            {
                respond(null, "User cancelled query execution in Warning Mode.");
                return;
            }

            execute();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("MCP Warning Mode confirmation failed: " + ex.Message);
            respond(null, ex.Message);
        }
    }

    /// <summary>
    /// Same dialog as warning mode, but after approval the password typed in the dialog must match
    /// the stored connection password exactly.
    /// </summary>
    private void HandleMCPSafeMode(List<string> queries, Action execute, Func<bool> shouldStop, Action<IReadOnlyList<QueryResultInterface>?, string?> respond)
    {
        try
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow == null)
            {
                respond(null, "Workspace window is unavailable.");
                return;
            }

            Models.Connection? connection = DatabaseSv.connection;
            if (connection == null)
            {
                respond(null, "Connection is unavailable.");
                return;
            }

            if (DatabaseSv.database == null)
            {
                respond(null, "Driver is unavailable.");
                return;
            }

            PresentForMCPConfirmation(parentWindow);
            var confirm = new SafeModeConfirmWindow(connection, string.Join("\n\n", queries)) { Owner = parentWindow };
            var ret = ShowMCPConfirmation(confirm, shouldStop);
            if (!ret)
            {
                respond(null, "User cancelled query execution in Safe Mode.");
                return;
            }

            // A null on either side is compared as an empty string, and the comparison is ordinal
            // and case-sensitive.
            var currentPassword = connection.DatabasePassword ?? string.Empty;
            var enteredPassword = confirm.DatabasePasswordBox.Password ?? string.Empty;

            if (!string.Equals(currentPassword, enteredPassword, StringComparison.Ordinal))
            {
                // The error result is reported before the alert is shown to the user.
                respond(null, "Safe Mode password is incorrect.");
                Alert.Show(Localizer.Localized("Incorrect_password"), Localizer.Localized("Error"), new AlertOption(parentWindow));
                return;
            }

            execute();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("MCP Safe Mode confirmation failed: " + ex.Message);
            respond(null, ex.Message);
        }
    }

    /// <summary>
    /// Used when SafeMode is 0 and the caller asks for approval; the dialog is switched to its
    /// agent-approval form labelled with the connection name, and no password is checked.
    /// </summary>
    private void HandleMCPAgentApproval(List<string> queries, Action execute, Func<bool> shouldStop, Action<IReadOnlyList<QueryResultInterface>?, string?> respond)
    {
        try
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow == null)
            {
                respond(null, "Workspace window is unavailable.");
                return;
            }

            Models.Connection? connection = DatabaseSv.connection;
            if (connection == null)
            {
                respond(null, "Connection is unavailable.");
                return;
            }

            PresentForMCPConfirmation(parentWindow);
            var confirm = new SafeModeConfirmWindow(connection, string.Join("\n\n", queries)) { Owner = parentWindow };
            confirm.ShowAsAgentApproval(connection.Name ?? string.Empty);
            var approved = ShowMCPConfirmation(confirm, shouldStop);
            if (!approved)
            {
                respond(null, "The user denied this query in MelsaVel.");
                return;
            }

            execute();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("MCP query approval failed: " + ex.Message);
            respond(null, ex.Message);
        }
    }

    /// <summary>
    /// A timer on the dialog's dispatcher checks shouldStop every 250 ms and closes the dialog once
    /// it turns true. For example, a stop requested at 600 ms is seen on the 750 ms tick. The
    /// result is true only if the dialog validates and no stop was requested by the time it
    /// returns.
    /// </summary>
    private static bool ShowMCPConfirmation(SafeModeConfirmWindow window, Func<bool> shouldStop)
    {
        var check = new DispatcherTimer(DispatcherPriority.Normal, window.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        check.Tick += (_, _) =>
        {
            if (!shouldStop())
            {
                return;
            }

            check.Stop();
            window.Close();
        };
        check.Start();
        try
        {
            return window.ShowValidation() && !shouldStop();
        }
        finally
        {
            // The timer is stopped on every exit, including exceptions, so it does not keep
            // polling after the dialog is gone.
            check.Stop();
        }
    }

    /// <summary>
    /// When the owner is a WorkspaceWindow, selects the tab holding this workspace if another tab
    /// is showing, then activates the window so the dialog appears over the right workspace.
    /// </summary>
    private void PresentForMCPConfirmation(Window owner)
    {
        if (owner is WorkspaceWindow workspaceWindow &&
            workspaceWindow.WorkspaceTab.Items.OfType<WorkspaceTabItem>().FirstOrDefault(item => item.Workspace == this) is { } workspaceItem &&
            workspaceWindow.WorkspaceTab.SelectedItem != workspaceItem)
        {
            workspaceWindow.WorkspaceTab.SelectedItem = workspaceItem;
        }

        SystemService.ActivateWindow(owner);
    }

    /// <summary>
    /// If the dispatcher is shutting down, a posted action would never run, so an error is reported
    /// at once. Otherwise BeginInvoke queues the action without waiting for it.
    /// </summary>
    private void RunOnWorkspaceDispatcher(Action action, Action<IReadOnlyList<QueryResultInterface>?, string?> respond)
    {
        if (Dispatcher.HasShutdownStarted)
        {
            respond(null, "Workspace window is unavailable.");
            return;
        }

        Dispatcher.BeginInvoke(action);
    }
}
