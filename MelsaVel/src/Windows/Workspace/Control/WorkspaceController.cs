/*
 * Gives script code and the workspace UI a shared view of one database session, with DatabaseSv,
 * Conn and the Logs queue as the state they share. The methods in lower case are called from a
 * ClearScript engine and convert .NET values into JavaScript arrays and objects. Database work
 * goes through DatabaseSv.Queue, and results reach a script callback from that queued job. The
 * remaining methods keep the query console, the window title, the schema and the sidebar in step
 * with DatabaseSv. They also commit pending edits through SQL generation and safety checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using Microsoft.ClearScript.V8;
using Newtonsoft.Json;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;
using System.ComponentModel;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Interaction logic for WorkspaceController.xaml
    /// </summary>
    public partial class WorkspaceController : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// ScriptEngine.Current only has a value while script is calling into the host, so this
        /// only works from script. Calling Array as a constructor with the selected items as
        /// arguments builds a JavaScript array that holds them.
        /// </summary>
        public object selectedItems()
        {
            var engine = ScriptEngine.Current;
            var items = ItemListControl.ItemListTree.ItemTreeSelectedItems;
            return ((ScriptObject)engine.Script.Array).Invoke(true, items.ToArray());
        }

        public object clickedItem()
        {
            // Unlike the list methods, this hands the item to script as a host object without
            // building an array.
            return ItemListControl.ItemListTree.ClickedItem;
        }

        public object items()
        {
            var engine = ScriptEngine.Current;
            var items = DatabaseSv.Tables;
            return ((ScriptObject)engine.Script.Array).Invoke(true, items.ToArray());
        }

        /// <summary>
        /// Runs the query later on the database queue, not on the calling thread. That is why the
        /// engine comes from cb.Engine rather than ScriptEngine.Current. The callback gets an
        /// object whose rows property is a JavaScript array of the result rows.
        /// </summary>
        public void execute(string query, ScriptObject cb)
        {
            DatabaseSv.Queue.Enqueue(() =>
            {
                var engine = cb.Engine;
                var result = DatabaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command));
                var resultList = ((ScriptObject)engine.Script.Array).Invoke(true, result.Rows.ToArray());
                var resultObject = engine.Script.Object(new { rows = resultList });
                // Only exceptions thrown while invoking the script callback are caught here, and
                // they are logged rather than rethrown into the queue.
                try
                {
                    cb.Invoke(false, resultObject);
                }
                catch (Exception e)
                {
                    AppDelegate.Logger($"JS execute error: {e.Message}");
                }
            });
        }

        /// <summary>
        /// Builds a plain description of the item's name, schema, primary key, columns and foreign
        /// keys, and passes it to the callback from the queued job.
        /// </summary>
        public void fetchMeta(SQLItem item, ScriptObject cb)
        {
            DatabaseSv.Queue.Enqueue(() =>
            {
                var engine = cb.Engine;
                var arrayApi = (ScriptObject)engine.Script.Array;
                // Loads the table metadata before item.ForeignKeys and item.Primary are read
                // further down.
                DatabaseSv.LoadTableMetaData(item);
                var structure = DatabaseSv.FetchStructure(item);
                var columns = new List<dynamic>();
                foreach (RowInterface row in structure.Rows)
                {
                    // Uses column_name and column_type when their raw values are not null,
                    // otherwise falls back to name and type. The resolved type is sent as both
                    // type and realType.
                    var column = row.Raw("column_name") ?? row.Raw("name");
                    var dataType = row.Raw("column_type") ?? row.Raw("type");
                    columns.Add(new
                    {
                        name = column, type = dataType, realType = dataType
                    });
                }
                var foreignKeys = new List<dynamic>();
                foreach (SQLForeignKey fk in item.ForeignKeys)
                {
                    foreignKeys.Add(new 
                    {
                        child =  new { table = fk.ChildName, schema = fk.ChildSchema, columns = arrayApi.Invoke(true, fk.ChildColumns.ToArray())},
                        parent = new {table = fk.ParentName, schema = fk.ParentSchema, columns = arrayApi.Invoke(true, fk.ParentColumns.ToArray())}
                    });
                }

                // Each list becomes a real JavaScript array through the Array constructor,
                // including the nested column lists of every foreign key.
                var primary = arrayApi.Invoke(true, item.Primary.ToArray());
                var columnList = arrayApi.Invoke(true, columns.ToArray());
                var fkList = arrayApi.Invoke(true, foreignKeys.ToArray());
                var resultList = engine.Script.Object(new
                {
                    name = item.Name,
                    schema = item.Schema,
                    primary,
                    columns = columnList,
                    foreignKeys = fkList
                });
                try
                {
                    cb.Invoke(false, resultList);
                }
                catch (Exception e)
                {
                    AppDelegate.Logger($"JS fetch meta error: {e.Message}");
                }
            });
        }

        /// <summary>
        /// Sends only the definition built from the first result row to the callback. When there
        /// are no rows, the callback is never called.
        /// </summary>
        public void itemDefinition(SQLItem item, ScriptObject cb)
        {
            DatabaseSv.Queue.Enqueue(() =>
            {
                var result = DatabaseSv.FetchItemDefinition(item);
                if (result.Rows.Count > 0)
                {
                    string definition = DatabaseHelper.GetItemDefinition(result.Rows[0]);
                    try
                    {
                        cb.Invoke(false, definition);
                    }
                    catch (Exception e)
                    {
                        AppDelegate.Logger($"JS fetch item definition error: {e.Message}");
                    }
                }
                else
                {
                    // This code runs on the queue rather than the UI thread, so the warning dialog
                    // is marshalled through the Dispatcher.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        Alert.ShowInMain(Localizer.Localized("Coming_soon"), Localizer.Localized("Warning"));
                    }));
                }
            });
        }

        /// <summary>
        /// Handles a query event whose sender is a QueryParams. It appends a timestamped entry to
        /// Logs and trims Logs to MaxLogCount by dropping the oldest entries. The console is then
        /// refreshed after a 200 ms debounce.
        /// </summary>
        private void LogQuery(object sender, EventArgs e)
        {
            if (sender is QueryParams { Raw: var raw })
            {
                // Raw text longer than 30000 characters is replaced by a localized notice, so the
                // console never receives oversized queries.
                if (raw.Length > 30000)
                {
                    raw = $"-- {Localizer.Localized("Cant_log_this_query_because_its_too_big")}";
                }
                var log = $"-- {DateTime.Now:yyyy-MM-dd HH:mm:ss.ffff}\n{raw.Trim()}";
                Logs.Enqueue(log);
                while (Logs.Count > MaxLogCount)
                {
                    Logs.TryDequeue(out var _);
                }
                // While the bottom pane is hidden, entries are still stored, so they appear the
                // next time the console is rendered.
                if (IsHideBottomPane)
                {
                    return;
                }
                // Each call cancels the previous pending refresh. If queries arrive at 0, 50 and
                // 100 ms, only the third refresh runs, at about 300 ms, and it shows all three
                // entries.
                LogSoure?.Cancel();
                var newSource = new CancellationTokenSource();
                LogSoure = newSource;
                var logsPicked = Logs.ToList();
                // ContinueWith also runs after cancellation, so IsCanceled must be checked. The
                // text shown is the snapshot taken when this call scheduled the refresh.
                Task.Delay(200, newSource.Token).ContinueWith(action =>
                {
                    if (!action.IsCanceled)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (EditorController != null)
                            {
                                EditorController.SetText(string.Join("\n\n", logsPicked));
                                EditorController.QueryEditor.ScrollToLine(EditorController.QueryEditor.LineCount - 1);
                                ConsolePlaceholder.Visibility = Visibility.Collapsed;
                            }
                        });
                    }
                }); 
            }
        }

        private void UpdateConnectionProgress(string message)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                UpdateTitle(message);
            }));
        }

        /// <summary>
        /// Returns early when there is no connection, when the same database is chosen without
        /// force, or when the user declines to stop transfers. If no database name is set yet, this
        /// controller adopts the database itself. Otherwise it raises DatabaseOpened with the
        /// connection, database and force flag.
        /// </summary>
        private async void OpenDatabaseAsync(SQLDatabase database, bool force)
        {
            if (Conn == null)
            {
                return;
            }
            if (!force && database.Name == DatabaseSv.DatabaseName)
            {
                return;
            }
            if (!ConfirmStopTransfers())
            {
                return;
            }
            if (string.IsNullOrEmpty(DatabaseSv.DatabaseName))
            {
                DatabaseSv.DatabaseName = database.Name;
                this.UpdateTitle(Localizer.Localized("Reload_workspace_dots"));
                // Awaiting the queued Func<Task> waits until the driver-specific reload or
                // reconnect has finished. Drivers not listed in the switch do nothing in this job.
                await DatabaseSv.Queue.Enqueue(new Func<Task>(async () =>
                {
                    switch (DatabaseSv.connection.Driver())
                    {
                        case SQLDriver.BigQuery:
                        case SQLDriver.MongoDB:
                        case SQLDriver.Snowflake:
                        case SQLDriver.ClickHouse:
                        case SQLDriver.MySQL:
                        case SQLDriver.MariaDB:
                        case SQLDriver.LibSQL:
                        case SQLDriver.CloudflareD1:
                        case SQLDriver.Cassandra:
                        case SQLDriver.Athena:
                            DatabaseSv.ReloadData();
                            break;
                        case SQLDriver.MicrosoftSQLServer:
                        case SQLDriver.Vertica:
                        case SQLDriver.Redshift:
                        case SQLDriver.PostgreSQL:
                        case SQLDriver.Greenplum:
                            DatabaseSv.Shutdown();
                            await DatabaseSv.Connect();
                            break;
                    }
                }));
                // The workspace may close while the await is pending. In that case the UI is not
                // reloaded and DatabaseChanged is not raised.
                if (IsWorkspaceClosed)
                {
                    return;
                }
                ReloadData();
                DatabaseChanged?.Invoke(this, null);
            }
            else
            {
                DatabaseOpened?.Invoke(this, new Tuple<Connection, SQLDatabase, bool>(Conn, database, force));
            }

            (Window.GetWindow(this) as WorkspaceWindow)?.TryRefocusOpenAnythingPalette();
        }

        /// <summary>
        /// Stops the transfers owned by this DatabaseSv and resets the reconnect state before
        /// shutting down. The title is then rebuilt on the UI thread.
        /// </summary>
        private void DisconnectConnection()
        {
            TransferOperation.StopOwned(DatabaseSv);
            ResetReconnectState();
            DatabaseSv.Shutdown();
            this.Dispatcher.Invoke(() =>
            {
                BuildTitle();
            });
        }

        /// <summary>
        /// Picks one of three titles: a disconnected notice, the executing query's title, or the
        /// server description. For example, ServerInfo "host:5432" over SSH with connection "Prod"
        /// and database "app" gives "host:5432 : SSH : Prod : app" followed by the split view's
        /// postfix.
        /// </summary>
        public void BuildTitle()
        {
            if (DatabaseSv.database == null)
            {
                return;
            }
            
            string name;
            if (DatabaseSv.IsDisconnected)
            {
                if (string.IsNullOrEmpty(DatabaseSv.DatabaseName))
                {
                    name = Localizer.Localized("Connection_is_disconnected_press_control_shift_r_to_reconnect_dots");
                }
                else
                {
                    name = string.Format(Localizer.Localized("Database_name_is_disconnected_press_control_shift_r_to_reconnect_dots"), DatabaseSv.DatabaseName);
                }
            }
            else if (WPSplitView.GetSelectedTab() is CustomQueryTab { Controller: var query } && query.IsExecuting())
            {
                name = query.BuildExecutingTitle();
            }
            else
            {
                var ssh = "";
                if (Conn.IsOverSSH == 1)
                {
                    ssh = " : SSH";
                }
                name = DatabaseSv.database.ServerInfo() + ssh;
                if (!string.IsNullOrEmpty(Conn.Name))
                {
                    name += " : " + Conn.Name;
                }
                var driver = DatabaseSv.database.Driver();
                // LibSQL and ElasticSearch titles leave out the database name.
                if (!string.IsNullOrEmpty(DatabaseSv.DatabaseName) &&
                    driver is not SQLDriver.LibSQL and not SQLDriver.ElasticSearch)
                {
                    name += $" : {DatabaseSv.DatabaseName}";
                }
                name += WPSplitView.BuildPostfixTitle();
            }

            this.UpdateTitle(name);
            WPSplitView.UpdateTabStyle();
        }

        /// <summary>
        /// Only updates the title when the control sits in a WorkspaceTabItem, and the event is
        /// raised with that tab item as sender. A connection tag "prod" turns the title into "PROD
        /// | " followed by the text.
        /// </summary>
        private void UpdateTitle(string text)
        {
            if (Parent is WorkspaceTabItem item)
            {
                var tag = string.IsNullOrWhiteSpace(DatabaseSv.connection.Tag)
                    ? ""
                    : $"{DatabaseSv.connection.Tag.ToUpper()} | ";
                TitleChanged?.Invoke(item, tag + text);
            }
        }

        /// <summary>
        /// Stores the text first so that handlers reading NetworkTraffic see the new value. The
        /// event is raised on the UI thread with Parent as sender.
        /// </summary>
        private void UpdateSubtitle(string text)
        {
            NetworkTraffic = text;
            this.Dispatcher.Invoke(() =>
            {
                TrafficUpdated?.Invoke(this.Parent, null);
            });
        }

        /// <summary>
        /// The returned task completes when the queued load has run, so callers can await the
        /// reload.
        /// </summary>
        private Task ReloadItemsList(string schema)
        {
            return DatabaseSv.Queue.Enqueue(() =>
            {
                DatabaseSv.LoadItems(DatabaseSv.DatabaseName, schema, DatabaseSv.connection.IsLazyLoadData());
            });
        }

        public void SyncSharedDatabaseItemsIfNeeded()
        {
            // Repeated calls are no-ops until DatabaseSv.ItemModelVersion changes. The version is
            // recorded before the tree is reloaded.
            if (_lastSyncedItemModelVersion == DatabaseSv.ItemModelVersion)
            {
                return;
            }
            _lastSyncedItemModelVersion = DatabaseSv.ItemModelVersion;
            ItemListControl.ReloadItemTree();
            WPSplitView.CleanupTabs();
            RestoreSidebarSelection();
            ValidateActionControls();
        }

        /// <summary>
        /// Records "database.schema" at the front of the connection's recent list, keeping at most
        /// 50 entries, and saves the connection on every change. Duplicates are not removed, so one
        /// schema can appear several times.
        /// </summary>
        private void ChangeSchema(string schema)
        {
            DatabaseSv.SchemaName = schema;
            UpdateLeftSideBarTutorial();
            ItemListControl.ReloadItemTree();
            if (Conn.RecentlySchema == null)
            {
                Conn.RecentlySchema = new List<dynamic>();
            }
            Conn.RecentlySchema.Insert(0, DatabaseSv.DatabaseName + "." + schema);
            if (Conn.RecentlySchema.Count > 50)
            {
                Conn.RecentlySchema = Conn.RecentlySchema.GetRange(0, 50);
            }
            Conn.Save();
            WPSplitView.CleanupTabs();
            ValidateActionControls();
        }

        public void CloseCurrentTab(object sender, RoutedEventArgs e)
        {
            WPSplitView.CloseCurrentTab();
        }

        public void ShowTableFilter(object sender, RoutedEventArgs e)
        {
            WPSplitView.ShowTableFilter();
        }

        /// <summary>
        /// Without document views, the commit goes straight to the core path. With them,
        /// RootCommitInProgress makes a second call return at once while a commit is running, and
        /// RootCommitRevision is incremented on each attempt.
        /// </summary>
        public async void CommitChanges()
        {
            if (!HasDocumentViews)
            {
                CommitChangesCore(false);
                return;
            }
            if (RootCommitInProgress)
            {
                return;
            }
            long generation = RootCommitRevision;
            RootCommitRevision = generation + 1;
            RootCommitInProgress = true;
            try
            {
                // The core commit runs only when preparing the Mongo commit reports success. It is
                // passed true, so the split view's editors are not committed a second time.
                if (await PrepareMongoCommitAsync())
                {
                    CommitChangesCore(true);
                }
            }
            finally
            {
                // Runs on success, failure and exceptions alike. It clears the guard, and if any
                // Mongo changes remain pending, the documents are refreshed.
                RootCommitInProgress = false;
                if (MongoChanges.Count > 0)
                {
                    RefreshMongoDocuments();
                }
            }
        }

        /// <summary>
        /// Commits the metrics tabs in the window first, then the split view unless its editors are
        /// already committed. The finalize scope is captured before the SQL is generated.
        /// </summary>
        private void CommitChangesCore(bool editorsCommitted)
        {
            var window = Window.GetWindow(this);
            if (window is WorkspaceWindow ws)
            {
                foreach (var child in ws.WorkspaceTab.Items)
                {
                    if (child is MetricsTabItem { Metrics: var metrics })
                    {
                        metrics.CommitData();
                    }
                }
            }

            if (!editorsCommitted)
            {
                WPSplitView.CommitData();
            }
            var finalizeScope = DatabaseChangeFinalizeScope.Capture(DatabaseSv);
            var result = DatabaseHelper.GenerateSQL(DatabaseSv, out var ignoreColumns, out var pendingRowOperations);
            // With no generated statements, the changes are finalized at once as a commit and
            // passed true.
            if (result.Count == 0)
            {
                RaiseDatabaseChangesFinalized(DatabaseFinalizeReason.Commit, finalizeScope, true);
                return;
            }
            // With a disconnected session, the reconnect dialog is shown and no query is run.
            if (DatabaseSv.IsDisconnected)
            {
                AppDelegate.ShouldShowDisconnectedWarning = true;
                (window as WorkspaceWindow)?.ShowReconnectDialog();
                return;
            }
            // The row change queries are supplied as a delegate for the no-WHERE check.
            // SafeMode.Validate then sees the whole batch joined by newlines, and the queries are
            // committed only when it returns true.
            var flagged = NoWhereWarning.Check(DatabaseSv,
                () => DatabaseHelper.GetRowChangeQueries(DatabaseSv));
            if (SafeMode.Validate(string.Join("\n", result), DatabaseSv, Window.GetWindow(this), true, flagged, "Save"))
            {
                CommitQueries(result, ignoreColumns, finalizeScope, pendingRowOperations);
            }
        }
    }
}
