/*
 * Node types for the sync tree. The database node is mutable and carries load state, mixed
 * children, relations, table info and per-table sizes. The schema, table, message and preview
 * nodes are immutable holders that link back to their database where relevant.
 */
using System.Collections.Generic;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Windows.Sync {

internal sealed class SyncDatabaseNode(string name, bool isPlanned = false, SyncFolderFile file = null) {
    public string Name { get; } = name;
    public bool IsPlanned { get; } = isPlanned;
    public SyncLoadState State { get; set; }
    /// <summary>
    /// Typed as object so one list can hold several node kinds.
    /// </summary>
    public List<object> Children { get; set; } = new List<object>();
    public HashSet<SyncObjectName> Relations { get; set; }
    public HashSet<string> ArchiveSchemas { get; set; }
    public List<SyncTableInfo> Tables { get; set; } = new List<SyncTableInfo>();
    public Dictionary<SyncObjectName, long> TableSizes { get; set; } = new Dictionary<SyncObjectName, long>();
    public SyncFolderFile File { get; set; } = file;
    public string Note { get; set; }
    public string Source { get; set; }
    public long? EstimatedSize { get; set; }

    /// <summary>
    /// A file's size takes precedence over the estimate. For example, with File null and
    /// EstimatedSize 2048 it formats 2048, and with both null it is "".
    /// </summary>
    public string SizeText => (File?.Size ?? EstimatedSize) is long size ? SyncFormat.Bytes(size) : "";
    /// <summary>
    /// Gives "" for any table without a recorded size.
    /// </summary>
    public string SizeTextOf(SyncObjectName name) => TableSizes.TryGetValue(name, out long size) ? SyncFormat.Bytes(size) : "";
}

internal sealed class SyncSchemaNode(string name, List<SyncTableNode> tables, SyncDatabaseNode database) {
    public string Name { get; } = name;
    public List<SyncTableNode> Tables { get; } = tables;
    public SyncDatabaseNode Database { get; } = database;
}

internal sealed class SyncTableNode(SyncTableInfo info, SyncDatabaseNode database) {
    public SyncTableInfo Info { get; } = info;
    public SyncDatabaseNode Database { get; } = database;
}

internal sealed class SyncMessageNode(string text) {
    public string Text { get; } = text;
}

internal sealed class SyncPreviewNode(SyncObjectName name, SyncPreviewStatus status) {
    public SyncObjectName Name { get; } = name;
    public SyncPreviewStatus Status { get; } = status;
}
}
