/*
 * Pairs a backup due kind with its occurrence; None uses default time.
 */
using System;

namespace MelsaVel.Source.Service.Schedules;

internal readonly record struct BackupDue(BackupDueKind Kind, DateTime Occurrence)
{
    public static readonly BackupDue None = new(BackupDueKind.None, default);
}
