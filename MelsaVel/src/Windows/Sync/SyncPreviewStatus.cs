/*
 * Describes what a preview item will do. The kind picks the localized title and color, and only a
 * blocking status carries text, which is inserted into its title. The record struct compares both
 * fields, so two blocking statuses with different text differ.
 */
namespace MelsaVel.Source.Windows.Sync {
internal readonly record struct SyncPreviewStatus {
    /// <summary>
    /// default(SyncPreviewStatus) has Kind Replace, the enum's zero value, and a null BlockKind.
    /// </summary>
    public StatusKind Kind { get; init; }
    public string BlockKind { get; init; }

    /// <summary>
    /// The text is inserted into the localized "blocks" format. The other statuses use "".
    /// </summary>
    public static SyncPreviewStatus Blocks(string kind) => new() { Kind = StatusKind.Blocks, BlockKind = kind };
    public static readonly SyncPreviewStatus Replace = new() { Kind = StatusKind.Replace, BlockKind = "" };
    public static readonly SyncPreviewStatus Create = new() { Kind = StatusKind.Create, BlockKind = "" };
    public static readonly SyncPreviewStatus Kept = new() { Kind = StatusKind.Kept, BlockKind = "" };

    public string Title => Kind switch {
        StatusKind.Replace => Localizer.Localized("Sync_preview_replace"),
        StatusKind.Create => Localizer.Localized("Sync_preview_create"),
        StatusKind.Kept => Localizer.Localized("Sync_preview_kept"),
        _ => string.Format(Localizer.Localized("Sync_preview_blocks"), BlockKind)
    };

    public System.Windows.Media.Brush Color => Kind switch {
        StatusKind.Replace => SyncColors.Orange,
        StatusKind.Create => SyncColors.Green,
        StatusKind.Kept => SyncColors.Secondary,
        _ => SyncColors.Red
    };

    internal enum StatusKind {
        Replace,
        Create,
        Kept,
        Blocks
    }
}
}
