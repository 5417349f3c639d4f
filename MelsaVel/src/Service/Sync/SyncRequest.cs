/*
 * Records describing a sync job: a target choice (an existing connection, a new database or a dump
 * file), a source and target pair with its scope, a request made of pairs, and a planned pair that
 * adds the plan, facts, target connection and host sessions per side. Outcomes also get localized
 * titles.
 */
namespace MelsaVel.Source.Service.Sync;

using System.Collections.Generic;
using System.IO;
using MelsaVel.Source.Models;

internal sealed record SyncTargetChoice {

    public Connection? Model { get; init; }

    public SyncEngine? Engine { get; init; }

    public string Database { get; init; } = "";

    public bool IsNew { get; init; }

    public SyncDatabase? Connection { get; init; }

    public string? File { get; init; }

    public SyncTargetChoice() { }

    /// <summary>
    /// Without a model the label is a path, e.g. File "/x/backups/a.sql" with Database "shop" gives
    /// "backups/shop".
    /// </summary>
    public string Label => Model == null
        ? Path.Combine(PlaceName, Database)
        : SyncLabel.Database(Database, PlaceName);

    /// <summary>
    /// The connection's name if set, else the name of the file's folder, else empty.
    /// </summary>
    public string PlaceName =>
        Model?.Name ?? (File != null ? Path.GetFileName(Path.GetDirectoryName(File) ?? "") : "");
}

internal sealed record SyncPair(SyncSideChoice Source, SyncTargetChoice Target, SyncScope Scope) {

    public bool RestoresFile => this.Source.File != null;

    public bool DumpsToFile => Target.File != null;

    public string Header => Target.IsNew
        ? string.Format(Localizer.Localized("Sync_pair_header_new"), Source.Database, Target.Database)
        : string.Format(Localizer.Localized("Sync_pair_header"), Source.Database, Target.Database);

    /// <summary>
    /// A whole-database scope lists no added views.
    /// </summary>
    public IReadOnlyList<SyncObjectName> AddedViews =>
        Scope.IsWholeDatabase ? [] : Scope.Views;
}

internal sealed record SyncRequest(IReadOnlyList<SyncPair> Pairs, bool IsExplicit);

internal sealed record SyncPlannedPair(SyncPair Pair, SyncPlan Plan, SyncFacts Facts, SyncDatabase TargetConnection,
    Dictionary<SyncSide, SyncHostSession> HostSessions);

internal sealed record SyncHostSide(SyncHostInfo Info, SyncHostSession Session);

internal static class SyncPairOutcomeExtensions {

    /// <summary>
    /// Any other outcome gets the not-run title.
    /// </summary>
    internal static string Title(this SyncPairOutcome outcome) => outcome switch {
        SyncPairOutcome.Done => Localizer.Localized("Sync_outcome_done"),
        SyncPairOutcome.Failed => Localizer.Localized("Sync_outcome_failed"),
        SyncPairOutcome.Cancelled => Localizer.Localized("Sync_outcome_cancelled"),
        _ => Localizer.Localized("Sync_outcome_not_run"),
    };
}
