using System;

namespace MelsaVel.Source.Service.Schedules;

/// <summary>Time arithmetic of the schedules: UTC conversion and whole-second comparison.</summary>
internal static class ScheduleTime
{
    /// <summary>The time in UTC; an unspecified kind counts as local.</summary>
    public static DateTime Utc(DateTime time) => time.Kind == DateTimeKind.Utc ? time : DateTime.SpecifyKind(time, DateTimeKind.Local).ToUniversalTime();

    /// <summary>The time with its fraction of a second dropped.</summary>
    public static DateTime WholeSeconds(DateTime time) => new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);

    /// <summary>Seconds from <paramref name="earlier"/> to <paramref name="later"/>.</summary>
    public static double Seconds(DateTime later, DateTime earlier) => (Utc(later) - Utc(earlier)).TotalSeconds;

    /// <summary>True when the first time is before the second, compared at whole seconds.</summary>
    public static bool IsBefore(DateTime first, DateTime second) => WholeSeconds(Utc(first)) < WholeSeconds(Utc(second));
}

/// <summary>Splits an options line into words as a POSIX shell does: blanks separate, quotes group, a backslash escapes.</summary>
internal static class ShellWords
{
    public static System.Collections.Generic.List<string> Split(string line)
    {
        var words = new System.Collections.Generic.List<string>();
        var word = new System.Text.StringBuilder();
        var inWord = false;
        char quote = '\0';
        for (var index = 0; index < (line ?? "").Length; index++)
        {
            var c = line[index];
            if (quote == '\'')
            {
                if (c == '\'') quote = '\0'; else word.Append(c);
                continue;
            }
            if (quote == '"')
            {
                if (c == '"') quote = '\0';
                else if (c == '\\' && index + 1 < line.Length && "\"\\$`\n".IndexOf(line[index + 1]) >= 0) word.Append(line[++index]);
                else word.Append(c);
                continue;
            }
            if (c == '\'' || c == '"')
            {
                quote = c;
                inWord = true;
            }
            else if (c == '\\' && index + 1 < line.Length)
            {
                word.Append(line[++index]);
                inWord = true;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (inWord) words.Add(word.ToString());
                word.Clear();
                inWord = false;
            }
            else
            {
                word.Append(c);
                inWord = true;
            }
        }
        if (inWord) words.Add(word.ToString());
        return words;
    }
}
