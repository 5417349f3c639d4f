using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.Service.Schedules;

/// <summary>
/// A file a schedule's run left on disk: which run, where, how big, when it was recorded, and
/// whether a sync made it (true) or a backup (null).
/// </summary>
internal sealed record BackupProducedFile(Guid RunID, string Path, long Size, DateTime Date, bool? IsSync)
{
    /// <summary>Whether the file is still where it was written.</summary>
    public bool IsAtItsPath => File.Exists(Path);

    public JObject ToJson()
    {
        var json = new JObject
        {
            ["runID"] = ScheduleJson.UuidText(RunID),
            ["path"] = Path,
            ["size"] = Size,
            ["date"] = ScheduleJson.DateText(Date),
        };
        if (IsSync is bool isSync) json["isSync"] = isSync;
        return json;
    }

    public static BackupProducedFile FromJson(JToken token)
    {
        if (!(token is JObject json) || ScheduleJson.Uuid(json, "runID") is not Guid runID || ScheduleJson.String(json, "path") is not string path
            || ScheduleJson.Integer(json, "size") is not long size || ScheduleJson.Date(json, "date") is not DateTime date) return null;
        return new BackupProducedFile(runID, path, size, date, ScheduleJson.Bool(json, "isSync"));
    }

    /// <summary>The new files first, then the recorded ones not at the same paths: newest run first.</summary>
    public static List<BackupProducedFile> Adding(IEnumerable<BackupProducedFile> added, IEnumerable<BackupProducedFile> existing)
    {
        var result = added.ToList();
        var paths = new HashSet<string>(result.Select(file => file.Path), StringComparer.OrdinalIgnoreCase);
        result.AddRange(existing.Where(file => !paths.Contains(file.Path)));
        return result;
    }

    /// <summary>
    /// The files of the runs beyond the newest <paramref name="keep"/> runs; the current run's
    /// files are never among them and the current run counts as one of those kept.
    /// </summary>
    public static List<BackupProducedFile> FilesToPrune(List<BackupProducedFile> files, int keep, Guid currentRunID)
    {
        var runs = files.GroupBy(file => file.RunID)
            .OrderByDescending(run => run.Key == currentRunID)
            .ThenByDescending(run => run.Max(file => file.Date))
            .ToList();
        return runs.Skip(Math.Max(keep, 1)).Where(run => run.Key != currentRunID).SelectMany(run => run).ToList();
    }
}
