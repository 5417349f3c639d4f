/*
 * Shows target databases on top of SyncDatabaseTree and lets the user choose one. Choosing
 * connects to it, lists its relations and reads table sizes. It also shows planned databases and a
 * status from a SyncTargetMapping. CloseConnections bumps connectGeneration, and every async
 * callback captures it and drops its result if it changed or another database was chosen. Every
 * change of choice ends with Reselect, so row highlighting always follows ChosenDatabase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Windows.Sync;

internal sealed class SyncTargetTree : SyncDatabaseTree
{
    private SyncTargetMapping? mapping;

    /// <summary>
    /// Built from mapping.Created and handed to the base tree through PlannedDatabases.
    /// </summary>
    private List<SyncDatabaseNode> planned = new();

    /// <summary>
    /// Keeps IsDropped false while Reconnect waits for its connection.
    /// </summary>
    private bool isReconnecting;

    /// <summary>
    /// Bumped by CloseConnections; async results whose captured value differs are ignored.
    /// </summary>
    private int connectGeneration;

    /// <summary>
    /// Called with a title and error text when connecting in Choose fails.
    /// </summary>
    public Action<string, string>? Failed { get; set; }

    public Action<SyncDatabaseNode>? Rename { get; set; }

    public SyncDatabaseNode? ChosenDatabase { get; private set; }

    public SyncDatabase? Connection { get; private set; }

    public HashSet<SyncObjectName>? Relations => ChosenDatabase is { State: SyncLoadState.Loaded } database ? database.Relations : null;

    public void ShowPreview(List<object> rows)
    {
        if (ChosenDatabase is not { State: SyncLoadState.Loaded } database)
            return;

        // An empty preview is replaced by one message node, so an expanded database never shows no
        // rows.
        database.Children = rows.Count > 0 ? rows : new List<object> { new SyncMessageNode(Localizer.Localized("Sync_no_tables")) };
        UpdateRows(() => ReloadItem(database));
        Reselect();
    }

    public void ShowMapping(SyncTargetMapping next)
    {
        // object.Equals covers both being null; Equals compares contents, so a rebuilt but
        // identical mapping skips the rebuild.
        if (object.Equals(next, mapping) || next is not null && next.Equals(mapping))
            return;

        mapping = next;
        var names = next?.Created ?? new List<string>();
        var sources = next?.Sources ?? new List<string>();
        // Sources pair with names by index: Created ["a","b"] and Sources ["x"] give a with Source
        // x and b with no Source.
        planned = names.Select((name, index) => new SyncDatabaseNode(name, true, null)
        {
            Source = index < sources.Count ? sources[index] : null
        }).ToList();
        Refilter();
    }

    public void ClearChoice()
    {
        if (ChosenDatabase is not { } database)
            return;

        // The row is collapsed before the node is reset. CloseConnections then bumps the
        // generation, so pending results for this database are dropped.
        UpdateRows(() => CollapseItem(database));
        CloseConnections();
        ChosenDatabase = null;
        database.State = SyncLoadState.Idle;
        database.Relations = null;
        database.Children = new();
        UpdateRows(() => ReloadItem(database));
        Reselect();
        Changed?.Invoke();
    }

    public void Choose(string name)
    {
        // An unknown name leaves the choice unchanged.
        var node = Databases.FirstOrDefault(node => node.Name == name);
        if (node is not null)
            Choose(node);
    }

    public bool AllowsChoosing { get; set; } = true;

    /// <summary>
    /// Does nothing unless a database is chosen, a connection is open and Engine is set. After a
    /// run on a MySQL-family engine, the size query is skipped and sizes are set empty. Loaded
    /// fires after success or failure, but not for stale results.
    /// </summary>
    public void ReadRelations(bool afterRun = false)
    {
        if (ChosenDatabase is not { } database || Connection is not { } connection || Engine is not { } engine)
            return;

        var generation = connectGeneration;
        SyncInspector.ListRelations(connection, engine, database.Name).Then((relations, error) =>
        {
            if (generation != connectGeneration || database != ChosenDatabase)
                return;

            if (relations is not null)
            {
                database.Relations = relations;
                database.State = SyncLoadState.Loaded;
                if (afterRun && engine.IsMySQLFamily())
                {
                    database.TableSizes = new();
                }
                else
                {
                    SyncInspector.TableSizes(connection, engine, database.Name).Then((read, _) =>
                    {
                        // A failed size read keeps the sizes already stored.
                        if (generation != connectGeneration || database != ChosenDatabase || read is null)
                            return;

                        database.TableSizes = read;
                        RefreshCells();
                    });
                }
            }
            else
            {
                // On failure the node shows the error as its only child and the error is logged.
                var message = error?.Message ?? "";
                database.Relations = null;
                database.State = SyncLoadState.Failed;
                database.Children = new List<object> { new SyncMessageNode(message) };
                Log?.Invoke(string.Format(Localizer.Localized("Sync_couldnt_list_tables"), Label(database), message));
                UpdateRows(() => ReloadItem(database));
                Reselect();
            }

            Loaded?.Invoke();
        });
    }

    /// <summary>
    /// then always runs exactly once, straight away if nothing is connected. The connection is
    /// closed only if it is lost, isFree() returns true, and the same connection and choice are
    /// still current.
    /// </summary>
    public void DropIfLost(Func<bool> isFree, Action then)
    {
        if (ChosenDatabase is not { } database || Connection is not { } connection)
        {
            then();
            return;
        }

        var generation = connectGeneration;
        SyncConnector.CheckLostAsync(connection, 10).Then((isLost, _) =>
        {
            if (isLost && isFree() && generation == connectGeneration && database == ChosenDatabase)
                CloseConnections();
            then();
        });
    }

    /// <summary>
    /// True for a chosen server database (no File) that is not loading, has no connection and is
    /// not reconnecting, as left by DropIfLost.
    /// </summary>
    public bool IsDropped =>
        ChosenDatabase is { File: null } database && database.State != SyncLoadState.Loading && Connection is null && !isReconnecting;

    /// <summary>
    /// completion(null) means there was nothing to do or the reconnect worked; a failure passes the
    /// error. A stale result shuts the new connection and returns without calling completion.
    /// </summary>
    public void Reconnect(Action<string?> completion)
    {
        if (!IsDropped || ChosenDatabase is not { } database)
        {
            completion(null);
            return;
        }

        isReconnecting = true;
        var generation = connectGeneration;
        Connect(database.Name, (connection, error) =>
        {
            if (generation != connectGeneration || database != ChosenDatabase)
            {
                connection?.ShutDown();
                return;
            }

            isReconnecting = false;
            if (connection is null)
            {
                completion(error);
                return;
            }

            Connection = connection;
            ReadRelations();
            completion(null);
        });
    }

    protected override void DidReset()
    {
        ChosenDatabase = null;
        mapping = null;
        planned = new();
    }

    protected override List<SyncDatabaseNode> PlannedDatabases() => planned;

    protected override bool IsInSync(SyncDatabaseNode database) => mapping?.Existing.Contains(database.Name) ?? false;

    protected override bool ShowsFolderFiles() => false;

    public override void CloseConnections()
    {
        // Bumped before shutting down, so callbacks still in flight see the mismatch.
        connectGeneration++;
        Connection?.ShutDown();
        Connection = null;
        isReconnecting = false;
    }

    /// <summary>
    /// Picking the current database only reselects it. A file database is chosen without
    /// connecting. Otherwise the previous database is collapsed and reset, connections close, and
    /// the new one expands with a loading message while Connect runs.
    /// </summary>
    private void Choose(SyncDatabaseNode database)
    {
        if (database == ChosenDatabase)
        {
            Reselect();
            return;
        }

        if (database.File is not null)
        {
            ChosenDatabase = database;
            Reselect();
            Changed?.Invoke();
            return;
        }

        var previous = ChosenDatabase;
        if (previous is not null)
        {
            UpdateRows(() => CollapseItem(previous));
            previous.State = SyncLoadState.Idle;
            previous.Relations = null;
            previous.Children = new();
        }

        CloseConnections();
        ChosenDatabase = database;
        database.State = SyncLoadState.Loading;
        database.Children = new List<object> { new SyncMessageNode(Localizer.Localized("Sync_loading")) };
        UpdateRows(() =>
        {
            if (previous is not null)
                ReloadItem(previous);
            ReloadItem(database);
            RowOf(database)?.SetExpanded(true);
        });
        Reselect();
        Changed?.Invoke();

        var generation = connectGeneration;
        Connect(database.Name, (connection, error) =>
        {
            // A connection that arrives after a newer choice or close is shut down unused.
            if (generation != connectGeneration)
            {
                connection?.ShutDown();
                return;
            }

            if (connection is null)
            {
                // On failure the node goes back to idle and unchosen, and the error is reported
                // through Failed.
                UpdateRows(() => CollapseItem(database));
                ChosenDatabase = null;
                database.State = SyncLoadState.Idle;
                database.Children = new();
                UpdateRows(() => ReloadItem(database));
                Reselect();
                Changed?.Invoke();
                Failed?.Invoke(string.Format(Localizer.Localized("Sync_couldnt_connect_to_title"), Label(database)), error);
                return;
            }

            Connection = connection;
            // Reads relations with the connection just stored, under the same generation.
            ReadRelations();
        });
    }

    protected override void DidReload()
    {
        // After a reload, a chosen server database that is not idle is expanded again.
        if (ChosenDatabase is { State: not SyncLoadState.Idle, File: null } database)
            UpdateRows(() => RowOf(database)?.SetExpanded(true));
        Reselect();
    }

    protected override bool FilesDidChange()
    {
        if (ChosenDatabase is not { } database)
            return false;

        // Returns true only when the chosen node has left Databases, after clearing the choice.
        if (Databases.Any(node => node == database))
            return false;

        ChosenDatabase = null;
        return true;
    }

    private void Reselect()
    {
        UpdateRows(() =>
        {
            foreach (var row in Rows)
                row.SetSelected(ChosenDatabase is not null && row.Item == ChosenDatabase);
        });
    }

    public override void Configure(SyncTreeRow row, object item)
    {
        // With a Folder set, rows are files. A planned file that has a Source gets a rename action
        // that passes the node to Rename.
        if (item is SyncDatabaseNode file && Folder is not null)
        {
            var (status, statusColor) = MappingStatus(file);
            // Empty parts are dropped: a size "2 MB" with no status shows just "2 MB".
            var details = string.Join(" - ", new[] { file.SizeText, status }.Where(text => text.Length > 0));
            var image = SyncColors.Image("FileIcon");
            string? alternate = null;
            Action<System.Windows.FrameworkElement>? rename = null;
            if (file.IsPlanned && file.Source is not null)
            {
                alternate = Localizer.Localized("Sync_rename");
                rename = _ => Rename?.Invoke(file);
            }
            row.Show(file.Name, image, false, false, IsEnabled, null, details, statusColor, false, alternate, rename);
            return;
        }

        if (item is SyncDatabaseNode node)
        {
            var (status, statusColor) = MappingStatus(node);
            var details = string.Join(" - ", new[] { node.SizeText, status }.Where(text => text.Length > 0));
            row.Show(node.Name, SyncColors.Database, false, false, true, null, details, statusColor);
            return;
        }

        if (item is SyncPreviewNode preview)
        {
            // Preview rows take their size text from the chosen database.
            var details = string.Join(" - ", new[] { ChosenDatabase?.SizeTextOf(preview.Name) ?? "", preview.Status.Title }.Where(text => text.Length > 0));
            row.Show(preview.Name.ToString(), SyncColors.Image("TableIcon"), false, false, true, null, details, preview.Status.Color);
            return;
        }

        base.Configure(row, item);
    }

    private (string Title, System.Windows.Media.Brush Color) MappingStatus(SyncDatabaseNode database)
    {
        // Planned databases show Create. Existing names show "exists" in the Replace color.
        // Anything else shows no status in the secondary color.
        if (database.IsPlanned)
            return (SyncPreviewStatus.Create.Title, SyncPreviewStatus.Create.Color);
        if (mapping?.Existing.Contains(database.Name) ?? false)
            return (Localizer.Localized("Sync_exists"), SyncPreviewStatus.Replace.Color);
        return ("", SyncColors.Secondary);
    }

    /// <summary>
    /// Only the chosen server database can expand.
    /// </summary>
    public override bool CanExpand(object item) => item is SyncDatabaseNode node && node == ChosenDatabase && node.File is null;

    public override bool CanSelect(object item)
    {
        // Selection is off in folder mode and for planned databases, and also while the tree is
        // disabled or AllowsChoosing is false.
        return item is SyncDatabaseNode node && IsEnabled && AllowsChoosing && !node.IsPlanned && Folder is null;
    }

    /// <summary>
    /// Re-applies the highlight for ChosenDatabase through SyncMain.Async.
    /// </summary>
    protected override void SelectionRefused() => SyncMain.Async(Reselect);

    protected override void SelectionDidChange(object? item)
    {
        // Selecting nothing, or a row that is not a database, clears the choice.
        if (item is not SyncDatabaseNode node)
        {
            ClearChoice();
            return;
        }
        Choose(node);
    }
}
