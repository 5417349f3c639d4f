/*
 * Restores saved workspace tabs from a cache and keeps Mongo document edits consistent between
 * open tabs that show the same item. Cell changes, reported by the database service event or by
 * per-item observers, are queued in MongoChanges. SynchronizeMongoChanges drains that queue and
 * copies each change into rows with the same document identity in every table tab for that item,
 * then refreshes those grids. RefreshMongoDocuments and the commit path both run it, and the
 * commit path first finishes the row detail edit and flushes each view's draft.
 * ConnectMongoNotifications registers one observer per item, and DisconnectMongoNotifications
 * invokes and drops all of them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models.WorkspaceCache;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class WorkspaceController : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Replays Cache into the split view pane by pane, then sets Cache to null, so a second
        /// call returns at once. Tabs whose item or schema cannot be found are skipped rather than
        /// failing the restore.
        /// </summary>
        void LoadWorkspaceCache()
        {
            if (Cache == null)
            {
                return;
            }
            foreach (var paneCache in Cache.Panes)
            {
                // Panes are created on demand by position: the cache's third pane (index 2) with
                // ContentCount 2 creates one new content.
                if (Cache.Panes.IndexOf(paneCache) >= WPSplitView.ContentCount)
                {
                    WPSplitView.CreateAndSelectContent();
                }
                foreach (var tabCache in paneCache.Items)
                {
                    switch (tabCache.Type)
                    {
                        case "editor":
                            if (tabCache is EditorTabCache editorTabCache)
                            {
                                // A query loaded from the cached path wins, and the break skips
                                // the fallback below. If the path is not a file path or yields no
                                // query, the tab is rebuilt from the cached editor data itself.
                                if (editorTabCache.IsFilePath())
                                {
                                    var query = Query.FromPath(editorTabCache.Data);
                                    if (query != null)
                                    {
                                        WPSplitView.AddCustomQueryTab(query, false);
                                        break;
                                    }
                                }
                                WPSplitView.AddCustomQueryTab(editorTabCache, false);
                            }
                            break;

                        case "overview":
                            if (tabCache is OverviewTabCache overviewTabCache)
                            {
                                // An overview tab needs the schema selected in the item list;
                                // without one, continue skips this tab.
                                var schema = ItemListControl.SelectedSchema();
                                if (string.IsNullOrWhiteSpace(schema))
                                {
                                    continue;
                                }
                                WPSplitView.OpenItemOverview(schema, force: true, overviewTabCache);
                            }
                            break;

                        case "item":
                            if (tabCache is not ItemTabCache itemTab) continue;
                            switch (itemTab.ItemType)
                            {
                                case "table":
                                case "view":
                                    {
                                        // Matches on schema and name only; Find returns the first
                                        // match or null.
                                        var ititem = DatabaseSv.Tables.ToList().Find(o => o.Schema == itemTab.Schema &&
                                        o.Name == itemTab.Name);
                                        if (ititem == null)
                                        {
                                            // A missing table or view is recreated from the cached
                                            // oid, schema and name only when the database lazily
                                            // loads items. In that case it is added to the service
                                            // before it is opened. Otherwise the tab is dropped.
                                            if (DatabaseSv.database?.HasLazyLoadItems == true && DatabaseSv.connection.IsLazyLoadData())
                                            {
                                                var newItem = new SQLItem(itemTab.Oid,
                                                    itemTab.Schema,
                                                    itemTab.Name,
                                                    itemTab.ItemType,
                                                    DatabaseSv.database);
                                                DatabaseSv.AddTable(newItem);

                                                // Open the item
                                                LoadItem(newItem, newTab: true, itemTab);
                                            }
                                            continue;
                                        }
                                        LoadItem(ititem, newTab: true, itemTab);
                                        break;
                                    }

                                case "function":
                                case "procedure":
                                case "sequence":
                                    {
                                        // Functions, procedures and sequences are never recreated;
                                        // if they are not already loaded, the tab is skipped.
                                        var ititem = DatabaseSv.Tables.ToList().Find(o => o.Schema == itemTab.Schema &&
                                        o.Name == itemTab.Name);
                                        if (ititem == null)
                                        {
                                            continue;
                                        }
                                        LoadItem(ititem, newTab: true, itemTab);
                                        break;
                                    }
                            }
                            break;
                    }
                }
            }
            // Metrics are reopened after all tabs, and only if they were open when the cache was
            // saved.
            if (Cache.MetricsOpened)
            {
                OnOpenMetrics?.Invoke(DatabaseSv);
            }
            // Clear the cache
            Cache = null;
        }

        /// <summary>
        /// While true, RefreshMongoDocuments and the queued background refresh do nothing.
        /// </summary>
        internal bool RootCommitInProgress { get; private set; }
        internal long RootCommitRevision { get; private set; }
        /// <summary>
        /// True when a document view policy exists for the current database; commit preparation is
        /// skipped otherwise.
        /// </summary>
        private bool HasDocumentViews =>
            DocumentViewPolicy.For(DatabaseSv.database) != null;

        /// <summary>
        /// Subscribes to the service event only on the first call. Each call then drops observers
        /// for items that are gone, and adds an observer for the item if it has none.
        /// </summary>
        internal void ConnectMongoNotifications(SQLItem item)
        {
            if (!MongoNotificationsConnected)
            {
                MongoNotificationsConnected = true;
                DatabaseSv.MongoCellChanged += MongoCellChanged;
            }

            // An item is dropped only when no loaded table and no open tab refers to that same
            // instance. ToArray is needed because the dictionary is modified inside the loop.
            foreach (var key in MongoObservers.Keys.Where(key =>
                !DatabaseSv.Tables.Any(t => ReferenceEquals(t, key)) &&
                !AllMongoTables().Any(t => ReferenceEquals(t.Item, key))).ToArray())
            {
                MongoObservers[key]();
                MongoObservers.Remove(key);
            }

            if (MongoObservers.ContainsKey(item))
            {
                return;
            }

            // Each observed change is queued at once, but at most one background refresh is
            // scheduled at a time: ten changes before the dispatcher runs give one
            // RefreshMongoDocuments.
            MongoObservers[item] = MongoDocumentShape.ObserveLegacyChanges(item, (row, column) =>
            {
                MongoCellChanged(item, row, column);
                if (MongoLegacyRefreshQueued)
                {
                    return;
                }
                MongoLegacyRefreshQueued = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // The flag is cleared before refreshing, so changes raised during the refresh
                    // schedule a new pass.
                    MongoLegacyRefreshQueued = false;
                    if (!IsWorkspaceClosed && !RootCommitInProgress)
                    {
                        RefreshMongoDocuments();
                    }
                }));
            });
        }

        private void MongoCellChanged(SQLItem item, RowInterface row, ColumnInterface column)
        {
            // The key is item, row and column name, so a later change to the same cell replaces
            // the earlier entry.
            MongoChanges[(item, row, column.Name)] = column;
        }

        private List<TableTab> AllMongoTables()
        {
            // Every table tab in every pane, whether or not it has Mongo views; MongoTables below
            // keeps only those with views.
            return WPSplitView.Children.OfType<ContentController>()
                .SelectMany(c => c.ContentTab.Items.OfType<TableTab>()).ToList();
        }

        internal void SynchronizeMongoChanges()
        {
            // Guards against re-entry, since mirroring and grid refreshes can raise further change
            // notifications.
            if (MongoSynchronizing || !MongoNotificationsConnected)
            {
                return;
            }
            if (MongoChanges.Count == 0)
            {
                return;
            }

            MongoSynchronizing = true;
            try
            {
                // The queue is copied and then cleared, so changes raised while mirroring are kept
                // for a later pass instead of altering this one.
                var changes = MongoChanges.ToArray();
                MongoChanges.Clear();
                foreach (var itemGroup in changes.GroupBy(c => c.Key.Item1))
                {
                    // Keyed by document identity and field, so if two rows of one document both
                    // changed the same field, only the last one in the snapshot is mirrored.
                    var observed = new Dictionary<(string Identity, string Field), (RowInterface Row, ColumnInterface Column, MongoCellState State)>();
                    foreach (var change in itemGroup)
                    {
                        var identity = MongoDocumentShape.IdentityKey(change.Key.Item2);
                        // Changes from rows without an identity or a document shape cannot be
                        // matched and are ignored.
                        if (identity == null ||
                            !MongoDocumentShape.TryGet(change.Key.Item2, out var shape))
                        {
                            continue;
                        }
                        observed[(identity, change.Key.Item3)] =
                            (change.Key.Item2, change.Value, shape.Effective(change.Key.Item2, change.Value));
                    }
                    var changesByIdentity = observed.GroupBy(v => v.Key.Identity)
                        .ToDictionary(g => g.Key, g => g.Select(v => v.Value).ToArray());
                    // Only tabs bound to this exact item instance receive its changes.
                    foreach (var table in AllMongoTables().Where(t => ReferenceEquals(t.Item, itemGroup.Key)))
                    {
                        var changed = false;
                        foreach (var row in table.TableData.ResRows)
                        {
                            // Rows still waiting for insert are not updated.
                            if (row.WillInsert)
                            {
                                continue;
                            }
                            var identity = MongoDocumentShape.IdentityKey(row);
                            if (identity == null ||
                                !changesByIdentity.TryGetValue(identity, out var rowChanges))
                            {
                                continue;
                            }
                            if (!MongoDocumentShape.TryGet(row, out var shape))
                            {
                                continue;
                            }
                            var applied = false;
                            foreach (var source in rowChanges)
                            {
                                // The row that produced the change already holds it.
                                if (ReferenceEquals(source.Row, row))
                                {
                                    continue;
                                }
                                // Finds this row's column that corresponds to the source column;
                                // the field is skipped when the row has none.
                                var target = MongoEditCoordinator.ColumnFor(row, source.Column);
                                if (target == null)
                                {
                                    continue;
                                }
                                var current = shape.Effective(row, target);
                                // A value is written only when its constant flag or displayed
                                // value differs, so equal cells are left untouched.
                                if (current.Constant != source.State.Constant ||
                                    !MongoEditSession.SameDisplayedValue(current, source.State))
                                {
                                    shape.Mirror(row, target, source.State);
                                    applied = true;
                                }
                            }
                            if (applied)
                            {
                                // Reconciled once per row after all its fields are mirrored, and
                                // each grid is refreshed once per table.
                                MongoDocumentShape.Reconcile(itemGroup.Key, row);
                                changed = true;
                            }
                        }
                        if (changed)
                        {
                            table.RefreshMongoGrid();
                        }
                    }
                }
            }
            finally
            {
                // Resets the guard even when mirroring throws, so later synchronizations still
                // run.
                MongoSynchronizing = false;
            }
        }

        /// <summary>
        /// Unsubscribes, runs every stored observer callback and empties both collections. The next
        /// ConnectMongoNotifications call then subscribes again from scratch.
        /// </summary>
        private void DisconnectMongoNotifications()
        {
            DatabaseSv.MongoCellChanged -= MongoCellChanged;
            foreach (var observer in MongoObservers.Values)
            {
                observer();
            }
            MongoObservers.Clear();
            MongoChanges.Clear();
            MongoNotificationsConnected = false;
        }

        private List<TableTab> MongoTables()
        {
            return WPSplitView.Children.OfType<ContentController>()
                .SelectMany(c => c.ContentTab.Items.OfType<TableTab>())
                .Where(t => t.MongoViews.Any())
                .ToList();
        }

        internal void ShowDocumentDetail(List<RowInterface> rows, List<ColumnInterface> columns, SQLItem item, bool readOnly)
        {
            RowDetail.SetData(rows, columns, RowType.Data, item,
                readOnly);
        }
        internal long DocumentDetailVersion => RowDetail.DataVersion;
        internal async Task<bool> FinishMongoRowDetailAsync() =>
            await RowDetail.FinishPendingEditsAsync() == RowDetailEditOutcome.Completed;

        /// <summary>
        /// Skips any table whose views include source, so the view that asked for the refresh is
        /// not reloaded.
        /// </summary>
        internal void RefreshMongoDocuments(IMongoDocumentView source = null)
        {
            if (RootCommitInProgress)
            {
                return;
            }

            // Mirroring runs first, so the refreshed documents show the edits made in other tabs.
            SynchronizeMongoChanges();
            foreach (var table in MongoTables())
            {
                if (!table.MongoViews.Contains(source))
                {
                    table.RefreshMongoDocument();
                }
            }
        }
        internal static async Task<IReadOnlyList<MongoPreparedEdit>> PrepareDraftsAsync(
            IReadOnlyList<IMongoDocumentView> views)
        {
            // All views prepare at the same time. One null or invalid edit makes the whole result
            // null, while no views give an empty list.
            var edits = await Task.WhenAll(views.Select(v => v.PrepareAsync()));
            return edits.Any(e => e == null || !e.IsValid) ? null : edits.ToArray();
        }

        private void DiscardMongoChangeQueue() => MongoChanges.Clear();
        /// <summary>
        /// Clears queued changes before resetting each tab, so pending changes are not mirrored
        /// later into the reset documents.
        /// </summary>
        private void DiscardMongoDrafts()
        {
            DiscardMongoChangeQueue();
            foreach (var table in MongoTables())
            {
                table.ResetMongoDocument();
            }
        }
        /// <summary>
        /// Stops at the first view that fails to flush; views flushed before it stay flushed.
        /// ToArray copies the views in case flushing changes the collection.
        /// </summary>
        private async Task<bool> FlushMongoReloadAsync()
        {
            foreach (var table in MongoTables())
            {
                foreach (var view in table.MongoViews.ToArray())
                {
                    if (view.HasDraft &&
                        !await view.FlushAsync(MongoFlushReason.Reload))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Before a commit the row detail's pending edit and every document view's draft are
        /// written into the rows, and the changes mirrored to the other tabs; false stops the
        /// commit when one of them cannot be written.
        /// </summary>
        private async Task<bool> PrepareMongoCommitAsync()
        {
            // Without a document view policy there are no drafts to write, and the commit
            // proceeds.
            if (!HasDocumentViews)
            {
                return true;
            }
            if (!await FinishMongoRowDetailAsync())
            {
                return false;
            }
            // Flushing uses the SaveAll reason, unlike the Reload reason used by
            // FlushMongoReloadAsync.
            foreach (var table in MongoTables())
            {
                foreach (var view in table.MongoViews.ToArray())
                {
                    if (view.HasDraft &&
                        !await view.FlushAsync(MongoFlushReason.SaveAll))
                    {
                        return false;
                    }
                }
            }
            // Copies the flushed edits into matching rows in the other tabs before the commit uses
            // them.
            SynchronizeMongoChanges();
            return true;
        }
    }
}
