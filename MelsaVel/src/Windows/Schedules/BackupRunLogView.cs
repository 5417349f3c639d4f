using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Windows.Sync;
using Path = System.Windows.Shapes.Path;

namespace MelsaVel.Source.Windows.Schedules;

/// <summary>A schedule's run history and the log of the run being shown, in a read-only text
/// editor so that search and selection work however many lines the log has.</summary>
internal sealed class BackupRunLogView : Grid
{
    /// <summary>Supplied by the host that owns the running state.</summary>
    private bool allowsRunning = true;

    public bool AllowsRunning { get => allowsRunning; set { allowsRunning = value; RefreshRunButton(); } }
    public IBackupScheduleHost Backups { get; set; }

    public Guid? ScheduleID { get; private set; }
    public Guid? ShownRunID { get; private set; }

    private readonly ComboBox runsPopup = new()
    {
        FontSize = 11,
        Height = 22,
        MinWidth = 120,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    private readonly Button copyButton;
    private readonly Button revealButton;
    private readonly Button runButton;

    private readonly TextEditor textView = new();
    private readonly TextDocument document = new();
    private readonly LogLineSpans spans = new();
    private readonly LogLineColorizer colorizer;
    private readonly TextBlock emptyLabel = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Whether the shown run is the one running now, whose lines arrive live.</summary>
    private bool isFollowingLive;
    private List<BackupRun> runs = [];
    private bool isFilling;
    /// <summary>Replaced for each shown run, which passes its own closing reason as a known line.</summary>
    private LogLineStyler styler = new(hasHeader: true);

    public BackupRunLogView()
    {
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });

        AutomationProperties.SetName(runsPopup, Localizer.Localized("Schedule_form_runs"));
        runsPopup.SelectionChanged += (_, _) =>
        {
            // Selections made while the list is refilled are ignored; ReloadRuns shows the chosen
            // run itself.
            if (isFilling) { return; }
            if (runsPopup.SelectedItem is ComboBoxItem { Tag: Guid id })
            {
                ShowRun(runs.FirstOrDefault(run => run.Id == id));
            }
        };

        copyButton = IconButton("\uE8C8", Localizer.Localized("Copy"), CopyLog);
        revealButton = IconButton(FolderSymbol(), Localizer.Localized("Sources_show_in_explorer"), RevealLog);
        runButton = new()
        {
            FontSize = 11,
            Height = 22,
            MinWidth = 70,
            Padding = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        runButton.Click += (_, _) => RunOrStop();

        DockPanel row = new()
        {
            Margin = new Thickness(12, 8, 12, 0),
            // The selector, added last, takes the remaining width.
            LastChildFill = true,
        };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        copyButton.Margin = new Thickness(6, 0, 0, 0);
        revealButton.Margin = new Thickness(6, 0, 0, 0);
        runButton.Margin = new Thickness(6, 0, 0, 0);
        buttons.Children.Add(copyButton);
        buttons.Children.Add(revealButton);
        buttons.Children.Add(runButton);
        DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(buttons);
        row.Children.Add(runsPopup);
        Children.Add(row);

        Border separator = new() { Height = 1, Margin = new Thickness(0, 8, 0, 0) };
        separator.SetResourceReference(Border.BackgroundProperty, "AppSeparatorBrush");
        Grid.SetRow(separator, 1);
        Children.Add(separator);

        // Undo keeps every insertion record for the whole life of the run; a log that never
        // finishes must not be a wall of memory.
        document.UndoStack.SizeLimit = 0;
        textView.Padding = new Thickness(6, 6, 6, 6);
        textView.Background = Brushes.Transparent;
        textView.BorderThickness = new Thickness(0);
        textView.IsReadOnly = true;
        textView.WordWrap = true;
        textView.ShowLineNumbers = false;
        textView.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        textView.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        TPApplicationTheme.SetScrollbarSurface(textView, ColorKeys.AppWindowBackground); // stay with the app, however the system is themed
        // PlainText, so no highlighting definition colours the log; the colorizer does.
        textView.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");
        // Keyed, so the text follows the theme.
        textView.ThemeForegroundResourceKey = LogLineStyle.BrushKey(LogLineKind.Plain);
        textView.ApplyEditorChromeTheme();
        textView.FontFamily = LogLineStyle.FontFamily;
        textView.FontSize = 11;
        textView.TextArea.TextView.LineHeight = 1;
        textView.Options.ShowEndOfLine = false;
        textView.Options.ShowSpaces = false;
        textView.Options.ShowTabs = false;
        textView.Options.ShowBoxForControlCharacters = false;
        textView.TextArea.HideCursor();
        textView.Document = document;
        AutomationProperties.SetName(textView, Localizer.Localized("Schedule_form_run_log"));
        colorizer = new(spans, textView);
        textView.TextArea.TextView.LineTransformers.Add(colorizer);
        Grid.SetRow(textView, 2);
        Children.Add(textView);

        emptyLabel.Text = Localizer.Localized("Schedule_form_no_runs_yet");
        emptyLabel.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        Grid.SetRow(emptyLabel, 2);
        Children.Add(emptyLabel);

        Loaded += (_, _) => Observe(true);
        Unloaded += (_, _) => Observe(false);
    }

    private bool isObserving;

    /// <summary>The events are static and would keep this view alive, so subscribe only while it
    /// is loaded. Re-subscribing reloads the runs, which covers whatever happened while nobody
    /// was listening.</summary>
    private void Observe(bool observes)
    {
        // Repeated Loaded or Unloaded events do not add or remove the handlers twice.
        if (observes == isObserving) { return; }
        isObserving = observes;
        if (observes)
        {
            BackupRunLog.LinesAppended += LinesArrived;
            BackupScheduleStore.RunsChanged += RunsChanged;
            BackupRunQueue.QueueChanged += QueueChanged;
            TPTheme.ThemeChanged += ThemeChanged; // the log replays with the colours it was first drawn with
            // With no schedule yet there is nothing to reload; Show fills the list when one is
            // chosen.
            if (ScheduleID is not null) { ReloadRuns(ShownRunID); RefreshRunButton(); }
        }
        else
        {
            BackupRunLog.LinesAppended -= LinesArrived;
            BackupScheduleStore.RunsChanged -= RunsChanged;
            BackupRunQueue.QueueChanged -= QueueChanged;
            TPTheme.ThemeChanged -= ThemeChanged;
        }
    }

    private void ThemeChanged(object sender, EventArgs args)
    {
        textView.ApplyEditorChromeTheme();
        colorizer.ResetBrushes();
        textView.TextArea.TextView.Redraw();
        // Refilling the list also re-applies the dot brushes and restyles the shown run with the
        // new theme.
        ReloadRuns(ShownRunID); // re-colours the buffer and decorates the status messages again
    }

    private static Button IconButton(string glyph, string title, Action clicked)
    {
        TextBlock icon = new()
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
        return IconButton(icon, title, clicked);
    }

    /// <summary>A folder drawn as a line from the shared folder icon geometry.</summary>
    private static FrameworkElement FolderSymbol()
    {
        Path symbol = new()
        {
            Width = 18,
            Height = 18,
            StrokeThickness = 1.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        symbol.SetResourceReference(Path.DataProperty, "SourceFolderIconGeometry");
        symbol.SetResourceReference(Shape.StrokeProperty, "CommonTextBrush");
        return symbol;
    }

    private static Button IconButton(FrameworkElement content, string title, Action clicked)
    {
        Button button = new()
        {
            Content = content,
            ToolTip = title,
            Width = 26,
            Height = 22,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Template = BackupFormLayout.PlainButtonTemplate(), // drops the button's own frame
        };
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => clicked();
        button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.4;
        return button;
    }

    /// <summary>`runID` forces the shown run; with none, the current or latest wins, and choosing
    /// another schedule forgets the old choice.</summary>
    public void Show(Guid? scheduleID, Guid? runID = null)
    {
        bool changedSchedule = scheduleID != ScheduleID;
        ScheduleID = scheduleID;
        // Only choosing another schedule forgets the run that was shown.
        ReloadRuns(runID ?? (changedSchedule ? null : ShownRunID));
        RefreshRunButton();
    }

    private void ReloadRuns(Guid? select)
    {
        // isFilling keeps the selection handler from showing runs while items are cleared and
        // refilled; the finally clears it even on an early return or exception.
        isFilling = true;
        try
        {
            runsPopup.Items.Clear();
            if (ScheduleID is not Guid scheduleID) { runs = []; ShowRun(null); return; }
            runs = BackupScheduleStore.Shared.Runs(scheduleID);

            foreach (BackupRun run in runs)
            {
                // A small dot in front of each run shows its state. The resource is re-applied
                // when the theme changes (ThemeChanged refills the list).
                Ellipse dot = new()
                {
                    Width = 8, Height = 8,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                dot.SetResourceReference(Shape.FillProperty, DotBrushKey(run.Status));
                TextBlock label = new()
                {
                    Text = BackupScheduleText.Run(run),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                StackPanel row = new() { Orientation = Orientation.Horizontal };
                row.Children.Add(dot);
                row.Children.Add(label);
                ComboBoxItem item = new() { Content = row, Tag = run.Id };
                AutomationProperties.SetName(item, label.Text); // the dot alone is colour, not a word
                if (run.LocalizedReason is { } reason) { item.ToolTip = reason; }
                runsPopup.Items.Add(item);
            }

            // When the wanted run is gone from the list, the first run in the list is chosen; with
            // no runs, nothing is chosen.
            BackupRun chosen = runs.FirstOrDefault(run => run.Id == select) ?? runs.FirstOrDefault();
            if (chosen is not null) { runsPopup.SelectedIndex = runs.FindIndex(run => run.Id == chosen.Id); }
            // The placeholder item has no Guid tag, so selecting it never reaches ShowRun through
            // the selection handler.
            if (runs.Count == 0)
            {
                runsPopup.Items.Add(new ComboBoxItem { Content = Localizer.Localized("Schedule_form_no_runs_yet") });
                runsPopup.SelectedIndex = 0;
            }
            runsPopup.IsEnabled = runs.Count > 0;

            // The run already shown is not loaded again unless it is still running, so the
            // reader keeps their place in a finished log.
            if (chosen?.Id != ShownRunID || chosen is null || chosen.Status == BackupRunStatus.Running) { ShowRun(chosen); }
            else if (chosen.Status != BackupRunStatus.Running && isFollowingLive)
            {
                // The run was followed live and has ended since; show it again from its log.
                ShowRun(chosen);
            }
        }
        finally
        {
            isFilling = false;
        }
    }

    /// <summary>The states' dot colours: green when succeeded, red when failed or interrupted,
    /// blue while running, amber for any other.</summary>
    private static string DotBrushKey(BackupRunStatus status) => status switch
    {
        BackupRunStatus.Succeeded => "NoticeSuccessColorBrush",
        BackupRunStatus.Failed or BackupRunStatus.Interrupted => "NoticeErrorColorBrush",
        BackupRunStatus.Running => "ConnectionTreeDropIndicatorBrush",
        _ => "NoticeWarningColorBrush",
    };

    private void ShowRun(BackupRun run)
    {
        ShownRunID = run?.Id;
        emptyLabel.Visibility = run is null ? Visibility.Visible : Visibility.Collapsed;
        copyButton.IsEnabled = run is not null;
        revealButton.IsEnabled = run?.LogPath is not null;
        if (run is null) { SetText(""); isFollowingLive = false; return; }

        // The schedule's own explanation of how the run ended may be about to arrive as a line.
        Dictionary<string, LogLineKind> knownLines = new(StringComparer.Ordinal);
        if (run.LocalizedReason is { } reason)
        {
            // The reason is trimmed and matched ordinally, so the styler knows that exact line and
            // marks it as failure for failed or interrupted runs, else as success.
            knownLines[reason.Trim()] = run.Status is BackupRunStatus.Failed or BackupRunStatus.Interrupted
                ? LogLineKind.Failure : LogLineKind.Success;
        }
        // Replaced before the text is styled, so the previous run's closing line is not treated as
        // known in this one.
        styler = new LogLineStyler(hasHeader: true, reasons: knownLines); // a fresh run restates its own

        string text;
        // The running run's lines are taken from its in-memory log rather than the file, and later
        // lines arrive through LinesArrived.
        if (BackupRunQueue.Shared.Current is { } current && current.Run.Id == run.Id)
        {
            isFollowingLive = true;
            text = string.Join("\n", current.Log.Lines);
        }
        else { isFollowingLive = false; text = ReadLog(run); }
        SetText(text);
        textView.ScrollToEnd();
    }

    private void SetText(string text)
    {
        // Styling happens once per run text, never per visible line per frame.
        spans.Clear();
        // Each line is followed by a newline, so the document always ends with one and offsets
        // advance by line length plus one.
        StringBuilder buffer = new();
        foreach (LogStyledLine line in styler.StyleText(text))
        {
            spans.Add(buffer.Length, line);
            buffer.Append(line.Text).Append('\n');
        }
        document.Text = buffer.ToString();
    }

    /// <summary>A run log may be large; only its first bytes, up to a bounded size, are read.</summary>
    private static string ReadLog(BackupRun run)
    {
        string text = "";
        if (run.LogPath is { } path)
        {
            try
            {
                // About 2 MB plus 64 KB; a longer log is cut at that byte count, and the last
                // character may be split, which the non-throwing decoder turns into a replacement
                // character.
                const long LimitBytes = 2 * 1024 * 1024 + 64 * 1024;
                using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // A file shorter than the limit gets a buffer of exactly its length; an empty file
                // reads nothing and gives an empty string.
                byte[] buffer = new byte[(int)Math.Min(stream.Length, LimitBytes)];
                int read = 0;
                int count;
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends early.
                while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0)
                {
                    read += count;
                }
                text = new UTF8Encoding(false, false).GetString(buffer, 0, read);
            }
            catch (IOException) { } // deleted while being read: nothing to show
            catch (UnauthorizedAccessException) { }
        }
        // A run that never wrote a log (an up-to-date skip, or one that failed before its first
        // line) would otherwise show an empty pane with a status that explains nothing.
        return run.LocalizedReason is { } reason && !text.Contains(reason)
            ? text + (text.Length == 0 ? "" : "\n") + reason
            : text;
    }

    /// <summary>New lines join the end of the document, and the view follows only while the
    /// reader is at the bottom, so a reader scrolled back is not pulled away.</summary>
    private void LinesArrived(Guid runID, IReadOnlyList<string> lines)
    {
        if (!isFollowingLive || runID != ShownRunID) { return; }
        // The 8-pixel slack counts a reader within a few pixels of the bottom as at the end, so
        // rounding in the extent does not stop the view from following.
        bool atEnd = textView.VerticalOffset + textView.ViewportHeight >= textView.ExtentHeight - 8;
        // Offsets are taken from the document's end before the insert, so each new line's span
        // starts where its text will land, e.g. at 120 and then 120 plus the first line's length
        // and its newline.
        int offset = document.TextLength;
        StringBuilder buffer = new();
        foreach (string text in lines)
        {
            LogStyledLine line = styler.StyleLine(text);
            // Spans are keyed by character offset into the whole document, matching how SetText
            // records them, so the colorizer finds live lines the same way as replayed ones.
            spans.Add(offset + buffer.Length, line);
            buffer.Append(line.Text).Append('\n');
        }
        document.Insert(offset, buffer.ToString());
        if (atEnd) { textView.ScrollToEnd(); }
    }

    private void RunsChanged(Guid scheduleID)
    {
        // An empty Guid is treated as a change to every schedule and reloads this one too.
        if (scheduleID != Guid.Empty && scheduleID != ScheduleID) { return; }
        ReloadRuns(ShownRunID);
    }

    private void QueueChanged()
    {
        RefreshRunButton();
        // When this schedule's run begins, follow it from the first line instead of showing
        // the run that was shown before.
        if (BackupRunQueue.Shared.Current is { } current && current.Schedule.Id == ScheduleID
            && current.Run.Id != ShownRunID)
        {
            ReloadRuns(current.Run.Id);
        }
    }

    /// <summary>The run button belongs to whichever schedule the page holds, and its label and
    /// role depend on whether that schedule is running, queued, or idle - so the queue's change
    /// notification and the page's own show both refresh it.</summary>
    public void RefreshRunButton()
    {
        if (!allowsRunning || ScheduleID is not Guid scheduleID)
        {
            runButton.Visibility = Visibility.Collapsed;
            return;
        }
        runButton.Visibility = Visibility.Visible;
        // A queued schedule counts as active too, so the button offers to stop it before it
        // starts.
        bool active = BackupRunQueue.Shared.IsRunning(scheduleID) || BackupRunQueue.Shared.IsQueued(scheduleID);
        runButton.Content = active ? Localizer.Localized("Stop") : Localizer.Localized("Schedule_form_run_now");
        // Stopping stays possible even when the host does not allow a new run; with no host, only
        // stopping is enabled.
        runButton.IsEnabled = active || Backups?.CanRun == true;
    }

    private void CopyLog()
    {
        // The clipboard may be held by another process.
        try { Clipboard.SetText(document.Text); } catch (COMException) { }
    }

    private void RevealLog()
    {
        string path = runs.FirstOrDefault(run => run.Id == ShownRunID)?.LogPath;
        // The file is checked first because a log listed in the history may have been deleted
        // since.
        if (path is not null && File.Exists(path)) { AppUtils.OpenContainingFolder(path); }
    }

    private void RunOrStop()
    {
        if (ScheduleID is not Guid scheduleID) { return; }
        Backups?.RunOrStop(scheduleID);
    }
}
