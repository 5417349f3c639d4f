/*
 * Turns backup recurrence settings, next-run dates and past runs into display strings for schedule
 * rows, and models why a row is not normal. Clock times use the invariant culture with a 12-hour
 * pattern. Day names, dates and month names follow the current culture, and the joining phrases
 * come from Localizer keys. Summary and When branch on frequency the same way and share Time,
 * Date, ShortDay and WeekdayOrder. Relative feeds both NextRun and Run. The row-state record
 * exposes an Issue tuple only for its failed and attention states.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelsaVel.Source.Service.Schedules;

/// <summary>
/// Words for scheduled backups. Times are shown the same way in every locale, so the
/// words stop being the only thing anyone reads.
/// </summary>
internal static class BackupScheduleText
{
    public static readonly CultureInfo TimeLocale = CultureInfo.InvariantCulture;
    /// <summary>
    /// With the invariant culture this renders 14:05 as "2:05 PM", whatever the user's locale.
    /// </summary>
    const string TimeFormat = "h:mm tt";

    public static string Time(int hour, int minute)
    {
        // Hour is clamped to 0..23 and minute to 0..59 so the constructor cannot throw. For
        // example, hour 25 and minute -3 become 23:00, which renders as "11:00 PM". The date part
        // is arbitrary because only the time is formatted.
        var placeholder = new DateTime(2001, 1, 1, Math.Min(23, Math.Max(0, hour)), Math.Min(59, Math.Max(0, minute)), 0);
        return placeholder.ToString(TimeFormat, TimeLocale);
    }

    public static string Summary(BackupRecurrence recurrence)
    {
        var time = Time(recurrence.Hour, recurrence.Minute);
        switch (recurrence.Frequency)
        {
            case BackupFrequency.Once:
                // Falls back to the time-only phrase when there is no day or Date cannot build
                // one.
                return recurrence.OnceDay is { } day && Date(day) is { } date
                    ? ShortDay(date) + " · " + time
                    : string.Format(Localizer.Localized("Schedule_summary_once"), time);
            case BackupFrequency.Hourly:
                // Hourly shows only the minute, padded to two digits, so 5 becomes "05".
                return string.Format(Localizer.Localized("Schedule_summary_hourly"),
                    recurrence.Minute.ToString(@"00", CultureInfo.InvariantCulture));
            case BackupFrequency.Daily:
                return string.Format(Localizer.Localized("Schedule_summary_daily"), time);
            case BackupFrequency.Weekly:
                var chosen = new HashSet<int>(recurrence.Weekdays);
                // Counting a set means duplicate weekdays in the list count once.
                if (chosen.Count == 7) return string.Format(Localizer.Localized("Schedule_summary_every_day"), time);
                var symbols = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
                var label = string.Join(", ",
                    WeekdayOrder().Where(chosen.Contains).Select(weekday => symbols[weekday - 1]));
                return label + " · " + time;
            case BackupFrequency.Manual:
                return Localizer.Localized("Schedule_form_manually");
            // Covers Monthly and any other frequency value. Time is the first format argument here
            // and the day is the second.
            default:
                return string.Format(
                    Localizer.Localized("Schedule_summary_monthly"),
                    time,
                    recurrence.DayOfMonth.ToString(CultureInfo.CurrentCulture));
        }
    }

    public static string When(BackupRecurrence recurrence)
    {
        var time = Time(recurrence.Hour, recurrence.Minute);
        switch (recurrence.Frequency)
        {
            case BackupFrequency.Once:
                if (recurrence.OnceDay is not { } day || Date(day) is not { } date)
                    return string.Format(Localizer.Localized("Schedule_when_at"), time);
                return string.Format(Localizer.Localized("Schedule_when_on_day_at"), ShortDay(date), time);
            case BackupFrequency.Hourly:
                return string.Format(Localizer.Localized("Schedule_when_every_hour"),
                    recurrence.Minute.ToString(@"00", CultureInfo.InvariantCulture));
            case BackupFrequency.Daily:
                return string.Format(Localizer.Localized("Schedule_when_every_day"), time);
            case BackupFrequency.Weekly:
                var chosen = new HashSet<int>(recurrence.Weekdays);
                if (chosen.Count == 7) return string.Format(Localizer.Localized("Schedule_when_every_day"), time);
                var symbols = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
                var label = string.Join(", ",
                    WeekdayOrder().Where(chosen.Contains).Select(weekday => symbols[weekday - 1]));
                // Unlike Summary, the weekday label and time are wrapped in a localized phrase
                // rather than joined with " · ".
                return string.Format(Localizer.Localized("Schedule_when_every_days"), label, time);
            case BackupFrequency.Manual:
                return Localizer.Localized("Schedule_form_manually");
            default:
                // Here the day comes before the time, the reverse of Summary's monthly arguments.
                return string.Format(
                    Localizer.Localized("Schedule_when_monthly"),
                    recurrence.DayOfMonth.ToString(CultureInfo.CurrentCulture),
                    time);
        }
    }

    /// <summary>The calendar date of a day. Empty when the year can't be built.</summary>
    static DateTime? Date(BackupRecurrence.CalendarDay day)
    {
        try
        {
            // Starting from January 1 and adding months, then days, lets out-of-range values roll
            // over instead of throwing. For example, year 2001, month 2, day 30 gives Feb 1 + 29
            // days = Mar 2. Only a result outside the DateTime range reaches the catch.
            var first = new DateTime(day.Year, 1, 1);
            first = first.AddMonths(day.Month - 1);
            return first.AddDays(day.Day - 1);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>"Wed, 13 May" in whatever order this locale writes a date.</summary>
    static string ShortDay(DateTime date)
    {
        // An en-US "MMMM d" becomes "MMM d", giving "Wed, May 13".
        var format = CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM");
        return date.ToString("ddd", CultureInfo.CurrentCulture) + ", " + date.ToString(format, CultureInfo.CurrentCulture);
    }

    /// Weekday numbers beginning with this locale's first day. Regional settings choose that day.
    public static List<int> WeekdayOrder()
    {
        var first = (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 1;
        // FirstDayOfWeek counts Sunday as 0, so first is 1..7. A Monday-first locale gives first 2
        // and the order 2,3,4,5,6,7,1.
        return Enumerable.Range(0, 7).Select(offset => (first - 1 + offset) % 7 + 1).ToList();
    }

    public static string NextRun(DateTime? date)
    {
        if (date is not { } value) return Localizer.Localized("Schedule_no_next_run");
        return string.Format(Localizer.Localized("Schedule_next_run"), Relative(value));
    }

    /// <summary>Each part comes from the system. Only the joining words are ours.</summary>
    public static string Relative(DateTime date)
    {
        // Only UTC values are converted. Local and Unspecified values are taken as already local.
        var local = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
        var today = DateTime.Today;
        // Compares calendar dates with DateTime.Today. Anything more than one day away uses
        // MediumDate.
        var day = local.Date == today ? Localizer.Localized("Schedule_today")
            : local.Date == today.AddDays(-1) ? Localizer.Localized("Schedule_yesterday")
            : local.Date == today.AddDays(1) ? Localizer.Localized("Schedule_tomorrow")
            : MediumDate(local);
        return day + " " + local.ToString(TimeFormat, TimeLocale);
    }

    /// A date with both its year and its name, without the weekday.
    static string MediumDate(DateTime date)
    {
        var formatting = CultureInfo.CurrentCulture.DateTimeFormat;
        var pattern = formatting.LongDatePattern;
        // Drops the "dddd" token and the commas and spaces after it. For example, "dddd, MMMM d,
        // yyyy" becomes "MMMM d, yyyy" and then "MMM d, yyyy". Trim clears separators left when
        // the weekday came last.
        var weekday = pattern.IndexOf("dddd", StringComparison.Ordinal);
        if (weekday >= 0)
        {
            var end = weekday + 4;
            while (end < pattern.Length && (pattern[end] == ',' || pattern[end] == ' ')) end++;
            pattern = pattern.Remove(weekday, end - weekday).Trim(' ', ',');
        }
        pattern = pattern.Replace("MMMM", "MMM");
        // A pattern with no month name falls back to the locale's short date pattern.
        if (!pattern.Contains("MMM")) pattern = formatting.ShortDatePattern;
        return date.ToString(pattern, CultureInfo.CurrentCulture);
    }

    public static string Run(BackupRun run)
    {
        // The parts are the start time and status title, then the duration if the run has ended.
        var parts = new List<string> { Relative(run.StartedAt), BackupRun.StatusTitle(run.Status) };
        if (run.EndedAt is { } end)
            parts.Add(ScriptHookRunner.Duration(Math.Max(1d, ScheduleTime.Seconds(end, run.StartedAt))));
        return string.Join(" · ", parts);
    }
}

/// <summary>Why a schedule's line is not normal.</summary>
internal abstract record BackupScheduleRowState
{
    /// <summary>
    /// These three states carry no data, so each is one shared instance.
    /// </summary>
    public static readonly BackupScheduleRowState Normal = new NormalState();
    public static readonly BackupScheduleRowState Running = new RunningState();
    public static readonly BackupScheduleRowState Queued = new QueuedState();
    public static BackupScheduleRowState Failed(string reason, Guid runID) => new FailedState(reason, runID);
    public static BackupScheduleRowState Attention(string reason, Guid? runID = null) => new AttentionState(reason, runID);

    /// <summary>
    /// Non-null only for failed and attention states. A failed state always has a run ID, while an
    /// attention state may not.
    /// </summary>
    public (string Heading, string Body, Guid? RunID)? Issue => this switch
    {
        FailedState failed => (Localizer.Localized("Schedule_last_run_failed"), failed.Reason, failed.RunID),
        AttentionState attention => (Localizer.Localized("Schedule_needs_attention"), attention.Reason, attention.RunID),
        _ => null,
    };

    public sealed record NormalState : BackupScheduleRowState;
    public sealed record RunningState : BackupScheduleRowState;
    public sealed record QueuedState : BackupScheduleRowState;
    public sealed record FailedState(string Reason, Guid RunID) : BackupScheduleRowState;
    public sealed record AttentionState(string Reason, Guid? RunID) : BackupScheduleRowState;
}
