using System;
using System.Collections;
using System.IO;
using System.Reflection;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// Scheduled backups' rules, through the app's own schedule classes (internal, so reached by
    /// reflection). Schedules are built the way the app reads them, from their file JSON
    /// (BackupSchedule.FromJson). Every time is given in UTC with an explicit zone so the machine's
    /// own zone plays no part. The data folder is already pointed at a temp folder by
    /// ConnectionStoreTestsHome.
    /// </summary>
    public class ScheduleTests
    {
        private static readonly Assembly App = typeof(Connection).Assembly;
        private static readonly Type Schedule = App.GetType("MelsaVel.Source.Service.Schedules.BackupSchedule", true);
        private static readonly Type ScheduleFile = App.GetType("MelsaVel.Source.Service.Schedules.BackupScheduleFile", true);
        private const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static object Call(Type type, string name, object target, params object[] args) => type.GetMethod(name, Any).Invoke(target, args);
        private static object Get(object target, string name) => target.GetType().GetProperty(name, Any).GetValue(target);

        private static object Make(JObject recurrence, bool enabled = true, bool catchUp = true, string lastOccurrence = null)
        {
            var json = new JObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = "nightly", ["isEnabled"] = enabled, ["catchUpMissed"] = catchUp, ["recurrence"] = recurrence };
            if (lastOccurrence != null) json["lastOccurrence"] = lastOccurrence;
            return Call(Schedule, "FromJson", null, json);
        }

        private static DateTime Utc(int y, int mo, int d, int h, int mi, int s = 0) => new DateTime(y, mo, d, h, mi, s, DateTimeKind.Utc);

        /// <summary>The schedule's next run as UTC, or null (NextRun answers in machine-local time).</summary>
        private static DateTime? Next(object schedule, DateTime after, TimeZoneInfo zone)
            => ((DateTime?)Call(Schedule, "NextRun", schedule, after, zone))?.ToUniversalTime();

        /// <summary>What BackupScheduler.RunDue asks of each schedule: Due(now) decides run on time, missed, skipped or nothing.</summary>
        [Fact]
        public void DueIsOnTimeWithinFifteenMinutesThenMissedOrSkippedAndNeverTwice()
        {
            var daily = new JObject { ["frequency"] = "daily", ["hour"] = 2, ["minute"] = 0 };
            string Kind(object schedule, DateTime now, out DateTime occurrence)
            {
                var due = Call(Schedule, "Due", schedule, now, TimeZoneInfo.Utc);
                occurrence = ((DateTime)Get(due, "Occurrence")).ToUniversalTime();
                return Get(due, "Kind").ToString();
            }

            var schedule = Make(daily);
            Assert.Equal("OnTime", Kind(schedule, Utc(2027, 1, 10, 2, 14, 59), out var at));
            Assert.Equal(Utc(2027, 1, 10, 2, 0), at);
            Assert.Equal("Missed", Kind(schedule, Utc(2027, 1, 10, 2, 15, 1), out at));
            Assert.Equal(Utc(2027, 1, 10, 2, 0), at);
            Assert.Equal("Skipped", Kind(Make(daily, catchUp: false), Utc(2027, 1, 10, 2, 15, 1), out _));
            // Once that occurrence is recorded it is not due again; a disabled schedule is never due.
            Assert.Equal("None", Kind(Make(daily, lastOccurrence: "2027-01-10T02:00:00.000Z"), Utc(2027, 1, 10, 2, 5), out _));
            Assert.Equal("None", Kind(Make(daily, enabled: false), Utc(2027, 1, 10, 2, 5), out _));
        }

        /// <summary>The next run for each frequency, with the monthly day clamped at a short month's end.</summary>
        [Fact]
        public void NextRunFollowsEachFrequencyAndClampsTheMonthlyDay()
        {
            var zone = TimeZoneInfo.Utc;
            var friday = Utc(2027, 1, 29, 12, 0); // 2027-01-29 is a Friday
            Assert.Equal(Utc(2027, 1, 29, 12, 15), Next(Make(new JObject { ["frequency"] = "hourly", ["minute"] = 15 }), friday, zone));
            Assert.Equal(Utc(2027, 1, 30, 2, 0), Next(Make(new JObject { ["frequency"] = "daily", ["hour"] = 2 }), friday, zone));
            // Monday (2) and Friday (6): Friday's 02:00 has passed, so Monday's comes next.
            Assert.Equal(Utc(2027, 2, 1, 2, 0), Next(Make(new JObject { ["frequency"] = "weekly", ["hour"] = 2, ["weekdays"] = new JArray(6, 2) }), friday, zone));
            var monthly = Make(new JObject { ["frequency"] = "monthly", ["hour"] = 2, ["dayOfMonth"] = 31 });
            Assert.Equal(Utc(2027, 1, 31, 2, 0), Next(monthly, friday, zone));
            Assert.Equal(Utc(2027, 2, 28, 2, 0), Next(monthly, Utc(2027, 1, 31, 2, 0), zone)); // February 2027 has 28 days
            Assert.Equal(Utc(2027, 3, 31, 2, 0), Next(monthly, Utc(2027, 2, 28, 2, 0), zone));
            // Manual never runs by itself; a Once whose day is past has no next run.
            Assert.Null(Next(Make(new JObject { ["frequency"] = "manual" }), friday, zone));
            Assert.Null(Next(Make(new JObject { ["frequency"] = "once", ["hour"] = 2, ["onceDay"] = new JObject { ["year"] = 2027, ["month"] = 1, ["day"] = 1 } }), friday, zone));
        }

        /// <summary>Wall times in a zone with daylight saving: a time the spring-forward skips moves past the gap, a repeated one fires once.</summary>
        [Fact]
        public void DailyWallTimeSurvivesDaylightSavingChanges()
        {
            // Central European rules: +1, +2 from the last Sunday of March 02:00 to the last Sunday of October 03:00.
            var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday));
            var zone = TimeZoneInfo.CreateCustomTimeZone("Test/CET", TimeSpan.FromHours(1), "CET", "CET", "CEST", new[] { rule });
            var daily = Make(new JObject { ["frequency"] = "daily", ["hour"] = 2, ["minute"] = 30 });

            // 2027-03-28: 02:30 does not exist; it runs at 03:00 CEST (01:00 UTC), the first minute after the gap.
            Assert.Equal(Utc(2027, 3, 28, 1, 0), Next(daily, Utc(2027, 3, 27, 23, 0), zone));
            // 2027-10-31: 02:30 happens twice; it runs once, at the first (CEST, 00:30 UTC), and next on the 1st at 02:30 CET.
            Assert.Equal(Utc(2027, 10, 31, 0, 30), Next(daily, Utc(2027, 10, 30, 22, 0), zone));
            Assert.Equal(Utc(2027, 11, 1, 1, 30), Next(daily, Utc(2027, 10, 31, 0, 30), zone));
        }

        /// <summary>Schedules.json written and read back as the store does (BackupScheduleFile.Write / Load).</summary>
        [Fact]
        public void ScheduleFileKeepsItsSchedulesAndToleratesDamage()
        {
            var folder = Path.Combine(ConnectionStoreTestsHome.DataHome, "schedules-" + Guid.NewGuid().ToString("N"));
            var path = Path.Combine(folder, "Schedules.json");
            var written = Make(new JObject { ["frequency"] = "weekly", ["hour"] = 4, ["minute"] = 45, ["weekdays"] = new JArray(3, 7) }, catchUp: false,
                lastOccurrence: "2027-01-06T04:45:00.000Z");
            Schedule.GetProperty("Databases").SetValue(written, new System.Collections.Generic.List<string> { "shop", "logs" });
            Schedule.GetProperty("KeepLast").SetValue(written, 7);
            var list = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(Schedule));
            list.Add(written);
            var file = Activator.CreateInstance(ScheduleFile, list);
            Call(ScheduleFile, "Write", null, Call(ScheduleFile, "ToJson", file), path);

            object Load(out string kind, out IList schedules)
            {
                var result = Call(ScheduleFile, "Load", null, path);
                kind = Get(result, "Kind").ToString();
                schedules = Get(result, "File") is object loaded ? (IList)Get(loaded, "Schedules") : null;
                return result;
            }
            Load(out var kind, out var read);
            Assert.Equal("Loaded", kind);
            Assert.Single(read);
            Assert.Equal(written, read[0]); // Equals compares every field's JSON

            // A damaged entry is left out, a wrong-typed field falls back to its default, a range repairs;
            // a newer version is read-only.
            File.WriteAllText(path, new JObject
            {
                ["version"] = 2,
                ["schedules"] = new JArray(Call(Schedule, "ToJson", written), "not a schedule",
                    new JObject { ["name"] = 5, ["recurrence"] = new JObject { ["frequency"] = "fortnightly", ["hour"] = 99 } }),
            }.ToString());
            var result = Load(out kind, out read);
            Assert.Equal("Loaded", kind);
            Assert.True((bool)Get(result, "IsReadOnly"));
            Assert.Equal(2, read.Count);
            Assert.Equal(written, read[0]);
            Assert.Equal("", Get(read[1], "Name"));
            var recurrence = Get(read[1], "Recurrence");
            Assert.Equal("Daily", Get(recurrence, "Frequency").ToString());
            Assert.Equal(23, Get(recurrence, "Hour"));

            // A file that does not parse is moved aside, not lost.
            File.WriteAllText(path, "{ \"schedules\": [");
            result = Load(out kind, out _);
            Assert.Equal("Unreadable", kind);
            Assert.False(File.Exists(path));
            Assert.Equal("{ \"schedules\": [", File.ReadAllText((string)Get(result, "MovedTo")));
        }

        /// <summary>The licence policy's scheduled_backup switch, as LicensePolicy keeps it (Normalized) from the policy JSON.</summary>
        [Fact]
        public void LicencePolicyKeepsTheScheduledBackupSwitch()
        {
            var off = LicensePolicy.Normalized(LicensePolicyModel.FromJson("{\"disable_features\":{\"scheduled_backup\":true}}"));
            Assert.True(off.DisableFeatures["scheduled_backup"]);
            Assert.Equal("scheduled_backup", LicenseFeature.ScheduledBackup.Name());
            // Explicitly enabled names nothing disabled: the same as no policy.
            Assert.Null(LicensePolicy.Normalized(LicensePolicyModel.FromJson("{\"disable_features\":{\"scheduled_backup\":false}}")));
            // A switch that is not a boolean makes the whole policy unreadable.
            Assert.Null(LicensePolicyModel.FromJson("{\"disable_features\":{\"scheduled_backup\":\"yes\"}}"));
        }
    }
}
