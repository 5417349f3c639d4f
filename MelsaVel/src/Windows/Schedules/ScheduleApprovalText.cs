using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Windows.Schedules;
/// <summary>
/// Builds the document shown when a schedule asks for approval: headers per entry, titled sections of bulleted
/// lines, and scripts in fixed-width type.
/// </summary>
internal sealed class ScheduleApprovalText
{
    /// <summary>
    /// The number of names past which a section that joins long lists writes them on one line instead of as bullets.
    /// </summary>
    private const int ListedAtMost = 12;

    /// <summary>
    /// The finished answer, ready for a RichTextBox.
    /// </summary>
    public FlowDocument Result { get; } = new FlowDocument
    {
        PagePadding = new Thickness(6),
        FontSize = 12
    };

    public ScheduleApprovalText()
    {
        // Resource references follow the current theme and system font when they change, instead
        // of fixing them at construction.
        Result.SetResourceReference(FlowDocument.ForegroundProperty, @"CommonTextBrush");
        Result.SetResourceReference(FlowDocument.FontFamilyProperty, SystemFonts.MessageFontFamilyKey);
    }

    /// <summary>
    /// Enough space above each block to keep it readable, and none above the first.
    /// </summary>
    private Thickness Gap => new(0, Result.Blocks.Count > 0 ? 12 : 0, 0, 2);

    /// <summary>
    /// Writes a line that starts a new entry, in bold at a larger size than its details.
    /// </summary>
    public void Header(string title)
    {
        Result.Blocks.Add(new Paragraph(new Bold(new Run(title)))
        {
            FontSize = 13,
            Margin = Gap
        });
    }

    /// <summary>
    /// Writes a line that stands on its own.
    /// </summary>
    public void Paragraph(string text)
    {
        Result.Blocks.Add(new Paragraph(new Run(text)) { Margin = Gap });
    }

    /// <summary>
    /// Writes a heading over a list of lines, and writes nothing when there are none.
    /// </summary>
    public void Section(string title, IReadOnlyList<string> lines, bool joinsLongLists = false)
    {
        // An empty list writes nothing, not even the heading.
        if (lines.Count == 0) { return; }
        // Past the point where bullets read as a list, the names are joined onto one line rather than run on endlessly.
        Result.Blocks.Add(new Paragraph(new Bold(new Run(title))) { Margin = Gap });
        // With joining on, 12 names still read as bullets and 13 or more become one
        // comma-separated line.
        if (joinsLongLists && lines.Count > ListedAtMost)
        {
            Bullet(string.Join(", ", lines));
        }
        else
        {
            foreach (var line in lines)
            {
                Bullet(line);
            }
        }
    }

    /// <summary>
    /// Writes one bulleted line, hung so the wrapped part lines up under the text.
    /// </summary>
    private void Bullet(string line)
    {
        // The negative indent equals the left padding, so the bullet sits at the edge and wrapped
        // text aligns with the first word.
        Result.Blocks.Add(new Paragraph(new Run($"•  {line}"))
        {
            Margin = new Thickness(0, 0, 0, 2),
            TextIndent = -12,
            Padding = new Thickness(12, 0, 0, 0)
        });
    }

    /// <summary>
    /// Shows a command in fixed-width type, so its brackets and quotes read as a command rather than prose.
    /// </summary>
    public void Script(string title, string script)
    {
        var trimmed = script.Trim();
        // A script of only whitespace writes neither title nor block.
        if (trimmed.Length == 0) { return; }
        Result.Blocks.Add(new Paragraph(new Bold(new Run(title))) { Margin = Gap });
        var command = new Paragraph
        {
            FontFamily = new FontFamily(@"Consolas"),
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 2)
        };
        // Line endings are made uniform before splitting, so a script written with CRLF does not
        // leave a carriage return at the end of each run.
        var lines = trimmed.Replace("\r\n", "\n").Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            // Lines are joined with LineBreak rather than as separate paragraphs, so the whole
            // script stays one block with one margin.
            if (index > 0) { command.Inlines.Add(new LineBreak()); }
            command.Inlines.Add(new Run(lines[index]));
        }
        Result.Blocks.Add(command);
    }

    /// <summary>
    /// Words the plan of each pair: the blockers, the tables overwritten and created, what the target would lose,
    /// the warnings by weight, and the databases involved.
    /// </summary>
    public static FlowDocument Plan(IEnumerable<SyncPlannedPair> planned)
    {
        var result = new ScheduleApprovalText();
        foreach (var entry in planned)
        {
            var plan = entry.Plan;
            var header = entry.Pair.Header;
            // A blocked pair is marked in its header as well as in its own section, so the state
            // shows even when the details are scrolled past.
            if (plan.Blockers.Count > 0) { header += $@" - {Localizer.Localized(@"Sync_blocked_word")}"; }
            result.Header(header);
            // Names come from both the stored facts and the plan; the ordinal set drops duplicates
            // that differ in neither case nor culture, e.g. "Orders" twice becomes one entry,
            // while "orders" stays separate.
            var replaced = new HashSet<string>(entry.Facts.ReplacedTables.Concat(plan.Replaced).Select(name => name.ToString()), StringComparer.Ordinal);
            var created = new HashSet<string>(entry.Facts.CreatedTables.Concat(plan.Created).Select(name => name.ToString()), StringComparer.Ordinal);
            // A table both replaced and created is listed only as overwritten, so each name
            // appears in one section at most.
            created.ExceptWith(replaced);
            List<string> Weighed(SyncIssue.IssueWeight weight) => plan.Warnings.Where(issue => issue.Weight == weight).Select(issue => issue.Message).ToList();
            var losses = new List<string>();
            // Plan losses come first, then warnings weighed as losses; an exact repeat keeps only
            // its first place, so the order the plan gave is preserved.
            foreach (var loss in plan.Losses.Concat(Weighed(SyncIssue.IssueWeight.Loss)))
            {
                if (!losses.Contains(loss)) { losses.Add(loss); }
            }
            result.Section(Localizer.Localized(@"Sync_section_blockers"), plan.Blockers.Select(issue => issue.Message).ToList());
            result.Section(Localizer.Localized(@"Schedule_section_overwritten"), replaced.OrderBy(name => name, StringComparer.Ordinal).ToList(), joinsLongLists: true);
            result.Section(Localizer.Localized(@"Schedule_section_created"), created.OrderBy(name => name, StringComparer.Ordinal).ToList(), joinsLongLists: true);
            result.Section(Localizer.Localized(@"Sync_section_target_loses"), losses);
            result.Section(Localizer.Localized(@"Schedule_section_conflicts"), Weighed(SyncIssue.IssueWeight.Conflict));
            result.Section(Localizer.Localized(@"Sync_section_check_first"), Weighed(SyncIssue.IssueWeight.Caution));
            result.Section(Localizer.Localized(@"Schedule_section_notes"), Weighed(SyncIssue.IssueWeight.Note));
            result.Section(Localizer.Localized(@"Schedule_section_databases"), plan.Sides);
        }
        return result.Result;
    }

    /// <summary>
    /// Words what a backup schedule will do: the databases, the folder, the options, and the scripts run before and after.
    /// </summary>
    public static FlowDocument Backup(BackupSchedule schedule, string connectionName)
    {
        var result = new ScheduleApprovalText();
        result.Section(Localizer.Localized(@"Schedule_section_backs_up"), schedule.Databases.Select(name => SyncLabel.Database(name, connectionName)).ToList(), joinsLongLists: true);
        // An empty folder path leaves the destination section out entirely.
        if (schedule.FolderPath.Length > 0)
        {
            result.Section(Localizer.Localized(@"Schedule_section_backups_go"), [schedule.FolderPath]);
        }
        // A missing tool title or an empty option list yields an empty string, which is filtered
        // out so no blank bullet appears; with both empty the section is skipped.
        var options = new List<string> { schedule.ToolTitle ?? @"", string.Join(@" ", schedule.Options) }.Where(line => line.Length > 0).ToList();
        result.Section(Localizer.Localized(@"Schedule_section_options"), options);
        result.Script(Localizer.Localized(@"Schedule_section_before_backup"), schedule.Before.Script);
        // The title follows the after-script's condition, so the reader sees whether it runs only
        // on success.
        result.Script(schedule.After.When == BackupScriptWhen.OnSuccess
            ? Localizer.Localized(@"Schedule_section_after_success")
            : Localizer.Localized(@"Schedule_section_after_backup"), schedule.After.Script);
        return result.Result;
    }

    /// <summary>
    /// Words the pairs an approval was given from their stored shapes: what each pair would change, then its warnings.
    /// </summary>
    public void ApprovedPlan(IEnumerable<SyncPairShape> shapes)
    {
        foreach (var shape in shapes)
        {
            // IsNew picks a differently worded header; both formats take the source then the
            // target.
            Header(string.Format(Localizer.Localized(shape.IsNew ? @"Sync_pair_header_new" : @"Sync_pair_header"), shape.Source, shape.Target));
            Section(Localizer.Localized(@"Schedule_section_overwritten"), shape.Replaced, joinsLongLists: true);
            Section(Localizer.Localized(@"Schedule_section_created"), shape.Created, joinsLongLists: true);
            Section(Localizer.Localized(@"Sync_section_target_loses"), shape.Losses);
            Section(Localizer.Localized(@"Sync_section_warnings"), shape.Warnings);
        }
    }

    /// <summary>
    /// Date and time use the current culture's short patterns, separated by one space.
    /// </summary>
    public static string DateText(System.DateTime date) => $@"{date.ToString(@"d", System.Globalization.CultureInfo.CurrentCulture)} {date.ToString(@"t", System.Globalization.CultureInfo.CurrentCulture)}";
}
