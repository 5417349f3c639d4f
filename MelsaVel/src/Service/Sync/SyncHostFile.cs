namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Represents a SyncHost file, given by its name and its contents.
/// </summary>
internal readonly record struct SyncHostFile(string Name, string Contents);
