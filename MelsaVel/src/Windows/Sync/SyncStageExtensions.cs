namespace MelsaVel.Source.Windows.Sync;

using Service;
using Service.Sync;

internal static class SyncStageExtensions
{
    /// <summary>The stage title, for the pair being synced ("Save" instead of "Restore" when
    /// the dump is headed for a file).</summary>
    public static string Title(this SyncStage stage, SyncPair pair) => stage switch
    {
        SyncStage.Prepare => Localizer.Localized("Sync_stage_prepare"),
        SyncStage.Dump => Localizer.Localized("Sync_stage_dump"),
        SyncStage.Transfer => Localizer.Localized("Sync_stage_transfer"),
        SyncStage.Restore => pair.DumpsToFile ? Localizer.Localized("Sync_stage_save") : Localizer.Localized("Sync_stage_restore"),
        _ => Localizer.Localized("Sync_stage_done")
    };
}
