using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Where a tab's part (data, structure, definition, indexes, triggers, ...) stands in its
    /// loading. NotLoaded, Unload, Idle and Ready are the names the tabs and windows give the one
    /// state before the first load, the value a field starts with, from which only a first load
    /// starts; it moves to Loading, then Loaded, and Reloading marks a refresh of a part that was
    /// already shown.
    /// </summary>
    public enum LoadingState
    {
        NotLoaded = 0,
        Unload = NotLoaded,
        Idle = NotLoaded,
        Ready = NotLoaded,
        Loading,
        Reloading,
        Loaded
    }

    /// <summary>
    /// The cached statistic of an item tab. None is the state before any load; Disposed is final.
    /// </summary>
    public enum ItemStatisticCacheState
    {
        None,
        Loading,
        Loaded,
        Failed,
        Disposed
    }

    /// <summary>
    /// Why the pending changes of a workspace were finalized.
    /// </summary>
    public enum DatabaseFinalizeReason
    {
        Commit,
        Save,
        Discard
    }

    /// <summary>
    /// What a staged delete did: items never saved are removed outright, saved ones are marked for
    /// deletion until the changes are committed.
    /// </summary>
    public sealed class DeleteSqlItemsResult
    {
        public List<SQLItem> RemovedPendingItems { get; } = new List<SQLItem>();
        public List<SQLItem> MarkedDeleteItems { get; } = new List<SQLItem>();
        public bool HasChanges => RemovedPendingItems.Count > 0 || MarkedDeleteItems.Count > 0;
    }

    /// <summary>
    /// How a connection gets its database password (Connection.DatabasePasswordMode): 1 asks on
    /// every connect, 2 connects with none, 3 takes the output of a shell command.
    /// </summary>
    public enum DatabaseConnectionType
    {
        ASK_INITIAL = 1,
        NO_PASSWORD = 2,
        CMD_COMMAND = 3
    }

    /// <summary>
    /// How a connection gets its SSH server password (Connection.ServerPasswordMode): 1 asks on
    /// every connect, 2 connects with none.
    /// </summary>
    public enum ServerConnectionType
    {
        ASK_INITIAL = 1,
        NO_PASSWORD = 2
    }
}
