using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.Service.Schedules
{
    // When a scheduled backup fires: the frequency, the wall time, and the days it applies to.
    sealed class BackupRecurrence : IEquatable<BackupRecurrence>
    {
        public BackupFrequency Frequency { get; set; } = BackupFrequency.Daily;
        // The time of day, in the schedule's zone, for daily/weekly/monthly/once-a-day.
        public int Hour { get; set; } = 2;
        public int Minute { get; set; }
        // Sunday = 1 ... Saturday = 7, one more than DayOfWeek.
        public System.Collections.Generic.List<int> Weekdays { get; set; } = new System.Collections.Generic.List<int> { 2 };
        public int DayOfMonth { get; set; } = 1;
        public CalendarDay OnceDay { get; set; }

        public BackupRecurrence Clone()
        {
            return new BackupRecurrence
            {
                Frequency = Frequency, Hour = Hour, Minute = Minute, Weekdays = Weekdays.ToList(),
                DayOfMonth = DayOfMonth, OnceDay = OnceDay?.Clone(),
            };
        }

        // Encoded field by field, never dumping the public properties whole.
        public JObject ToJson()
        {
            var obj = new JObject
            {
                ["frequency"] = ScheduleJson.Raw(Frequency),
                ["hour"] = Hour, ["minute"] = Minute,
                ["weekdays"] = new JArray(Weekdays), ["dayOfMonth"] = DayOfMonth,
            };
            if (OnceDay != null) obj["onceDay"] = OnceDay.ToJson();
            return obj;
        }
        // Fields are independent: one read wrong passes through as nothing rather than failing the record, and the ranges repair.
        public static BackupRecurrence FromJson(JToken token)
        {
            if (!(token is JObject obj)) return null;
            var v = new BackupRecurrence
            {
                Frequency = ScheduleJson.Enum<BackupFrequency>(obj, "frequency") ?? BackupFrequency.Daily,
                Hour = Math.Min(23, Math.Max(0, ScheduleJson.Int(obj, "hour") ?? 2)),
                Minute = Math.Min(59, Math.Max(0, ScheduleJson.Int(obj, "minute") ?? 0)),
                Weekdays = (ScheduleJson.Ints(obj, "weekdays") is System.Collections.Generic.List<int> days)
                    ? days.Where(day => day >= 1 && day <= 7).Distinct().OrderBy(day => day).ToList()
                    : new System.Collections.Generic.List<int> { 2 },
                DayOfMonth = Math.Min(31, Math.Max(1, ScheduleJson.Int(obj, "dayOfMonth") ?? 1)),
                OnceDay = CalendarDay.FromJson(ScheduleJson.Object(obj, "onceDay")),
            };
            return v;
        }
        public bool Equals(BackupRecurrence other)
        {
            // Equality compares the encoded JSON, so any field added later must also be written by
            // ToJson to count.
            return other != null && JToken.DeepEquals(ToJson(), other.ToJson());
        }
        public override bool Equals(object obj) { return Equals(obj as BackupRecurrence); }
        public override int GetHashCode()
        {
            // Uses only fields that Equals also compares, so equal values share a hash.
            return (int)Frequency * 31 + Hour * 60 + Minute;
        }

        // False when Once has no date or Weekly has no day, so the picker cannot be saved.
        public bool IsValid
        {
            get
            {
                switch (Frequency)
                {
                    case BackupFrequency.Once: return OnceDay != null;
                    case BackupFrequency.Weekly: return Weekdays.Count > 0;
                    default: return true;
                }
            }
        }

        // The scheduled time strictly after `after`, in `zone`, or null for Manual or a Once moment already past. Hour and Minute
        // are wall time in `zone`, so without one the machine's own zone is used.
        public DateTime? NextFire(DateTime after, TimeZoneInfo zone = null)
        {
            // The UTC result is turned back into machine-local time whatever `zone` was, so
            // callers compare it with DateTime.Now rather than with wall time in `zone`.
            var next = NextFireUtc(ScheduleTime.Utc(after), zone ?? TimeZoneInfo.Local);
            return next == null ? (DateTime?)null : next.Value.ToLocalTime();
        }
        // The latest scheduled time at or before `atOrBefore`, looking back a bounded stretch, or null for Manual.
        public DateTime? PreviousFire(DateTime atOrBefore, TimeZoneInfo zone = null)
        {
            var past = PreviousFireUtc(ScheduleTime.Utc(atOrBefore), zone ?? TimeZoneInfo.Local);
            return past == null ? (DateTime?)null : past.Value.ToLocalTime();
        }

        internal DateTime? NextFireUtc(DateTime after, TimeZoneInfo zone)
        {
            try
            {
                switch (Frequency)
                {
                    case BackupFrequency.Manual: return null;
                    // A Once whose moment is not strictly after `after` yields null, so it fires
                    // at most once.
                    case BackupFrequency.Once: return OnceDay != null && Time(Hour, Minute, OnceDay, zone) is DateTime once && once > after ? once : (DateTime?)null;

                    case BackupFrequency.Hourly: return NextHourly(Minute, after, zone);
                    case BackupFrequency.Daily: return NextTime(null, Hour, Minute, after, zone);
                    case BackupFrequency.Weekly:
                        DateTime? soonest = null;
                        var weekdays = Weekdays.Where(day => day >= 1 && day <= 7);
                        foreach (var weekday in weekdays)
                        {
                            if (NextTime(weekday, Hour, Minute, after, zone) is DateTime t)
                            {
                                // Keeps the earliest candidate across the chosen weekdays; ties
                                // keep the first found.
                                if (soonest is DateTime current && t >= current) continue;
                                soonest = t;
                            }
                        }
                        return soonest;
                    case BackupFrequency.Monthly: return NextMonthly(after, zone);
                    default: return null;
                }
            }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        // The look-back is a little over two periods of the frequency: two hours, two days, eight days, or thirty-five days.
        // Manual has no time.
        internal DateTime? PreviousFireUtc(DateTime date, TimeZoneInfo zone)
        {
            if (Frequency == BackupFrequency.Manual) return null;
            if (Frequency == BackupFrequency.Once) return OnceDay != null && Time(Hour, Minute, OnceDay, zone) is DateTime t && t <= date ? t : (DateTime?)null;
            double horizon;
            switch (Frequency)
            {
                // 7200 s is two hours, 172800 s two days, 691200 s eight days, 3024000 s
                // thirty-five days.
                case BackupFrequency.Hourly: horizon = 7200; break;
                case BackupFrequency.Daily: horizon = 172800; break;
                case BackupFrequency.Weekly: horizon = 691200; break;
                default: horizon = 3024000; break;
            }
            DateTime? latest = null;
            DateTime after;
            try { after = date.AddSeconds(-horizon); }
            catch (ArgumentOutOfRangeException) { return null; }
            // Walks forward from the start of the horizon and keeps the last firing at or before
            // `date`; each step moves strictly forward, so the loop ends.
            while (NextFireUtc(after, zone) is DateTime next)
            {
                if (next > date) break;
                latest = next;
                after = next;
            }
            return latest;
        }

        // The given minute of the current hour, rounded to the second, or of the next hour once it has passed.
        static DateTime NextHourly(int minute, DateTime after, TimeZoneInfo zone)
        {
            var local = TimeZoneInfo.ConvertTimeFromUtc(after, zone);
            // Ticks since the top of the local hour, so zones whose offset is not a whole hour
            // still fire at the local minute.
            var fromUnit = ((long)local.Minute * 60 + local.Second) * TimeSpan.TicksPerSecond + local.Ticks % TimeSpan.TicksPerSecond;
            var ticks = after.Ticks + minute * 60 * TimeSpan.TicksPerSecond - fromUnit;
            var remainder = ticks % TimeSpan.TicksPerSecond;
            // Rounds to the nearest whole second, half a second going up, so a fraction left over
            // from `after` does not leak into the firing time.
            ticks = ticks - remainder + (remainder >= TimeSpan.TicksPerSecond / 2 ? TimeSpan.TicksPerSecond : 0);
            var firing = new DateTime(ticks, DateTimeKind.Utc);
            // One step suffices because the first candidate is at most an hour before `after`.
            if (firing <= after) firing = firing.AddHours(1);
            return firing;
        }

        // Nine days from the local day of `after` cover a full week of every weekday plus the wall times, and the day it starts
        // from is in `zone`.
        static DateTime? NextTime(int? weekday, int hour, int minute, DateTime after, TimeZoneInfo zone)
        {
            var local = TimeZoneInfo.ConvertTimeFromUtc(after, zone);
            // Offsets 0 through 8 give nine days, enough for any weekday to appear at least once
            // after `after` even when today's time has already passed.
            for (var offset = 0; offset <= 8; offset++)
            {
                var day = local.Date.AddDays(offset);
                if (weekday != null && (int)day.DayOfWeek + 1 != weekday) continue;
                var firing = ToUtc(day.AddHours(hour).AddMinutes(minute), zone);
                if (firing > after) return firing;
            }
            return null;
        }
        static DateTime? Time(int hour, int minute, CalendarDay day, TimeZoneInfo zone)
        {
            DateTime start;
            // Builds the date from January by adding months and days, so an out-of-range month or
            // day throws here and yields null instead of being rejected by the constructor.
            try { start = new DateTime(day.Year, 1, 1).AddMonths(day.Month - 1).AddDays(day.Day - 1); }
            catch (ArgumentException) { return null; }
            // Starts one second before local midnight of the day, so the search begins on that day
            // and its first candidate is that day's wall time.
            return NextTime(null, hour, minute, ToUtc(start, zone).AddSeconds(-1), zone);
        }

        // The Nth Day-Of-Month at the stored Hour:Minute, in the next modeled month when the anchor has already passed.
        DateTime? NextMonthly(DateTime after, TimeZoneInfo zone)
        {
            var local = TimeZoneInfo.ConvertTimeFromUtc(after, zone);
            var month = new DateTime(local.Year, local.Month, 1);
            // Three months are tried because the first may already be past and the second may lose
            // its time to a daylight-saving shift.
            for (var i = 0; i <= 2; i++)
            {
                var current = month.AddMonths(i);
                var days = DateTime.DaysInMonth(current.Year, current.Month);
                // A DayOfMonth beyond the month's length clamps to its last day: 31 in February
                // becomes the 28th or 29th.
                var day = Math.Min(Math.Max(1, DayOfMonth), days);
                var candidate = new CalendarDay(current.Year, current.Month, day);
                if (Time(Hour, Minute, candidate, zone) is DateTime available && available > after) return available;
            }
            return null;
        }

        // A wall time repeated by the fall-back, which the clock hits twice, takes the later instant. One skipped by the
        // spring-forward is stepped to when it does not exist.
        static DateTime ToUtc(DateTime wall, TimeZoneInfo zone)
        {
            wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
            // Steps forward a minute at a time, at most a day's worth, until the wall time exists;
            // a 02:30 that a spring-forward skips becomes the first valid minute after the gap.
            for (var stepped = 0; zone.IsInvalidTime(wall) && stepped < 1440; stepped++) wall = wall.AddMinutes(1);
            if (zone.IsAmbiguousTime(wall))
            {
                // The larger offset gives the earlier instant, so despite the note above, a
                // repeated 01:30 maps to its first occurrence.
                var offset = zone.GetAmbiguousTimeOffsets(wall).Max();
                return DateTime.SpecifyKind(wall - offset, DateTimeKind.Utc);
            }
            return DateTime.SpecifyKind(wall - zone.GetUtcOffset(wall), DateTimeKind.Utc);
        }

        // A calendar date with no clock time.
        internal sealed class CalendarDay : IEquatable<CalendarDay>
        {
            public int Year { get; set; }
            public int Month { get; set; }
            public int Day { get; set; }

            public CalendarDay(int year, int month, int day) { Year = year; Month = month; Day = day; }
            public CalendarDay Clone() { return new CalendarDay(Year, Month, Day); }
            public JObject ToJson() { return new JObject { ["year"] = Year, ["month"] = Month, ["day"] = Day }; }
            public static CalendarDay FromJson(JToken token)
            {
                if (!(token is JObject obj)) return null;
                return (ScheduleJson.Int(obj, "year") is int y && ScheduleJson.Int(obj, "month") is int m
                        && ScheduleJson.Int(obj, "day") is int d)
                    ? new CalendarDay(y, m, d) : null;
            }
            public bool Equals(CalendarDay other) { return other != null && Year == other.Year && Month == other.Month && Day == other.Day; }
            public override bool Equals(object obj) { return Equals(obj as CalendarDay); }
            public override int GetHashCode() { return (Year * 13 + Month) * 32 + Day; }
        }
    }

    // A connection a schedule backs up: its source and connection ids, and the name and driver it had when picked.
    sealed class BackupConnectionRef : IEquatable<BackupConnectionRef>
    {
        public string SourceID { get; set; } = "";
        public string ConnectionID { get; set; } = "";
        public string SourcePath { get; set; }
        public string NameSnapshot { get; set; } = "";
        public string Driver { get; set; } = "";

        public BackupConnectionRef() { }
        public BackupConnectionRef(string sourceID, string connectionID, string sourcePath, string nameSnapshot, string driver)
        {
            SourceID = sourceID; ConnectionID = connectionID; SourcePath = sourcePath; NameSnapshot = nameSnapshot; Driver = driver;
        }

        public BackupConnectionRef Clone()
        {
            return new BackupConnectionRef(SourceID, ConnectionID, SourcePath, NameSnapshot, Driver);
        }
        public JObject ToJson()
        {
            var obj = new JObject { ["sourceID"] = SourceID, ["connectionID"] = ConnectionID, ["nameSnapshot"] = NameSnapshot, ["driver"] = Driver };
            if (SourcePath != null) obj["sourcePath"] = SourcePath;
            return obj;
        }
        public static BackupConnectionRef FromJson(JToken token)
        {
            if (!(token is JObject obj) || !(ScheduleJson.String(obj, "sourceID") is string sourceID)
                || !(ScheduleJson.String(obj, "connectionID") is string connectionID)
                || !(ScheduleJson.String(obj, "nameSnapshot") is string name) || !(ScheduleJson.String(obj, "driver") is string driver)) return null;
            string sourcePath = null;
            // An absent sourcePath stays null, but one present with a non-string value rejects the
            // whole reference.
            if (ScheduleJson.Present(obj, "sourcePath") is JToken present)
            {
                if (present.Type != JTokenType.String) return null;
                sourcePath = (string)present;
            }
            return new BackupConnectionRef(sourceID, connectionID, sourcePath, name, driver);
        }
        public bool Equals(BackupConnectionRef other)
        {
            return other != null && SourceID == other.SourceID && ConnectionID == other.ConnectionID && SourcePath == other.SourcePath
                && NameSnapshot == other.NameSnapshot && Driver == other.Driver;
        }
        public override bool Equals(object obj) { return Equals(obj as BackupConnectionRef); }
        public override int GetHashCode()
        {
            // Hashes only the two ids, a subset of what Equals compares.
            return StringComparer.Ordinal.GetHashCode(SourceID) * 397 ^ StringComparer.Ordinal.GetHashCode(ConnectionID);
        }
    }
}
