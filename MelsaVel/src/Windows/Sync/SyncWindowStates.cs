namespace MelsaVel.Source.Windows.Sync;

/// <summary>The stages the sync window shows for a run, in order.</summary>
internal enum SyncStage
{
    Prepare,
    Dump,
    Transfer,
    Restore,
    Done,
}

/// <summary>What the sync window is doing.</summary>
internal enum SyncWindowState
{
    Idle,
    Connecting,
    Planning,
    Confirming,
    Running,
    Ended,
}

/// <summary>Where a list of databases or tables is in loading.</summary>
internal enum SyncLoadState
{
    Idle,
    Loading,
    Loaded,
    Failed,
}

/// <summary>What to do with a target that already has a database of the same name.</summary>
internal enum SyncDuplicateChoice
{
    Override,
    KeepBoth,
    Skip,
}

/// <summary>The state of one checkpoint in the command log.</summary>
internal enum LogCheckpointState
{
    Pending,
    Active,
    Done,
    Failed,
    Cancelled,
}

/// <summary>How a run shown in the command log ended.</summary>
internal enum LogCheckpointOutcome
{
    Succeeded,
    Synced,
    Skipped,
    Failed,
    Cancelled,
}
