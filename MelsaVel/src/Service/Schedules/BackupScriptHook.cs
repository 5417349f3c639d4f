/*
 * Holds a backup script with a timeout and a run condition, and converts it to and from a JSON
 * object through ScheduleJson helpers.
 */
using System;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.Service.Schedules;

internal sealed class BackupScriptHook : IEquatable<BackupScriptHook>
{
    public BackupScriptWhen When { get; set; }
    public string Script { get; set; } = "";
    public double Timeout { get; set; } = 600d;

    public BackupScriptHook()
    {
    }

    public BackupScriptHook(string script, double timeout = 600d, BackupScriptWhen @when = BackupScriptWhen.Always)
    {
        Script = script;
        Timeout = timeout;
        When = @when;
    }

    public bool IsEmpty => string.IsNullOrWhiteSpace(Script);

    public BackupScriptHook Clone() => new(Script, Timeout, When);

    public JObject ToJson() => new JObject
    {
        ["script"] = Script, ["timeout"] = Timeout, ["when"] = ScheduleJson.Raw(When),
    };

    public static BackupScriptHook? FromJson(JToken? t)
    {
        // Returns null for any token that is not an object. A null script read becomes empty, a
        // null timeout becomes 600 and any timeout below 1 is raised to 1 (0 gives 1), and a null
        // when becomes the enum's default.
        if (t is not JObject o) return null;
        return new BackupScriptHook(
            ScheduleJson.String(o, "script") ?? "",
            Math.Max(1d, ScheduleJson.Double(o, "timeout") ?? 600d),
            ScheduleJson.Enum<BackupScriptWhen>(o, "when").GetValueOrDefault());
    }

    public bool Equals(BackupScriptHook? o) => o is not null && Script == o.Script && Timeout == o.Timeout && When == o.When;
    public override bool Equals(object? obj) => Equals(obj as BackupScriptHook);
    /// <summary>
    /// Only Script is hashed, which still fits Equals because equal hooks always share their
    /// Script.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Script);
}
