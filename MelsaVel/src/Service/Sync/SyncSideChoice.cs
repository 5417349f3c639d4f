using System.IO;
using Connection = MelsaVel.Source.Models.Connection;

namespace MelsaVel.Source.Service.Sync;

/// <summary>One side of a sync: a saved connection or a dump file</summary>
internal sealed record SyncSideChoice
{
    /// <summary>The side's connection</summary>
    public Connection Model {get; init;}

    /// <summary>The side's engine</summary>
    public SyncEngine? Engine {get; init;}

    /// <summary>The side's database</summary>
    public string Database {get; init;} = "";

    /// <summary>The side's open connection</summary>
    public SyncDatabase Connection {get; init;}

    /// <summary>The side's dump file</summary>
    public string File {get; init;}

    /// <summary>The side's label</summary>
    public string Label => Model != null ? SyncLabel.Database(Database, PlaceName) : Path.Combine(PlaceName, Database);

    /// <summary>The connection's name, or the name of the dump file's folder</summary>
    public string PlaceName => Model?.Name ?? (File != null ? Path.GetFileName(Path.GetDirectoryName(File) ?? "") : "");
}
