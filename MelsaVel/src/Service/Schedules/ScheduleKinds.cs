namespace MelsaVel.Source.Service.Schedules;

/// <summary>How a backup run ended, or that it still runs.</summary>
internal enum BackupRunStatus
{
    Running,
    Succeeded,
    Failed,
    Cancelled,
    Skipped,
    Interrupted,
}

/// <summary>How often a schedule runs.</summary>
internal enum BackupFrequency
{
    Manual,
    Once,
    Hourly,
    Daily,
    Weekly,
    Monthly,
}

/// <summary>The part of a run that failed.</summary>
internal enum BackupRunPhase
{
    Preflight,
    BeforeScript,
    Dump,
    Destination,
    AfterScript,
}

/// <summary>What started a run.</summary>
internal enum BackupRunTrigger
{
    Scheduled,
    CatchUp,
    Manual,
}

/// <summary>The file format a backup writes.</summary>
internal enum BackupOutputKind
{
    MySQL,
    MySQLGzip,
    PostgreSQLPlain,
    PostgreSQLCustom,
    PostgreSQLTar,
}

/// <summary>Whether a schedule is due now, and why.</summary>
internal enum BackupDueKind
{
    None,
    OnTime,
    CatchUp,
    Missed,
    Skipped,
}

/// <summary>When a script hook runs.</summary>
internal enum BackupScriptWhen
{
    Always,
    OnSuccess,
    BackupSucceeded,
}

/// <summary>How a schedule file was found on loading.</summary>
internal enum ScheduleFileLoadKind
{
    Missing,
    Loaded,
    Unreadable,
}
