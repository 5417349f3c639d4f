namespace MelsaVel.Source.Windows.Sync;

using Service;
using Service.Sync;

/// <summary>
/// A chosen way into a sync: connection, folder, or file on either side.
/// </summary>
internal sealed record SyncSource(SyncSideChoice Choice, SyncScope Scope, string Name)
{
}
